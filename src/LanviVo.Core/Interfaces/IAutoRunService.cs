/*
 * Contract to enable, disable and query auto-run, plus a platform-support flag.
 */
namespace LanviVo.Core.Interfaces
{
    public interface IAutoRunService
    {
        bool IsEnabled { get; }
        void Enable();
        void Disable();
        bool IsSupported { get; }
    }
}
