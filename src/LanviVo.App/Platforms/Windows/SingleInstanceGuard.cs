namespace LanviVo.App.Platforms.Windows;

/// <summary>
/// Ensures only one instance of LanviVo.App runs at a time on the machine
/// using a named global mutex.
/// </summary>
public sealed class SingleInstanceGuard : IDisposable
{
    private const string MutexName = @"Global\LanviVoMauiSingleInstance";
    private readonly Mutex _mutex;
    private bool _hasOwnership;

    public SingleInstanceGuard()
    {
        // The Global\ prefix makes the mutex machine-wide, so instances in other sessions on the
        // machine are seen too; _hasOwnership is true only when this call created the mutex.
        _mutex = new Mutex(true, MutexName, out _hasOwnership);
    }

    /// <summary>
    /// True if this is the first instance (no other LanviVo.App is running).
    /// If false, the caller should exit.
    /// </summary>
    public bool IsFirstInstance => _hasOwnership;

    public void Dispose()
    {
        // ReleaseMutex throws if this thread does not own the mutex, so a second instance must
        // only dispose its handle.
        if (_hasOwnership)
        {
            _mutex.ReleaseMutex();
        }
        _mutex.Dispose();
    }
}
