/*
 * Copies a directory tree. All directories are recreated first, so each file copy has an existing
 * parent. Each file is then copied with overwrite, retrying on IOException after a short sleep.
 */
using Microsoft.Extensions.Logging;

namespace LanviVo.Core.Services;

public class CommonService
{
    private readonly ILogger<CommonService> _logger;

    public CommonService(ILogger<CommonService> logger)
    {
        _logger = logger;
    }

    public void CopyFilesRecursively(string sourcePath, string targetPath)
    {
        // The target root is created too, for a source that holds only top-level files.
        Directory.CreateDirectory(targetPath);
        // Destination paths replace the source prefix with the target, e.g. C:\src\a\b copied from
        // C:\src to D:\dst gives D:\dst\a\b.
        foreach (var dir in Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(dir.Replace(sourcePath, targetPath));

        foreach (var file in Directory.GetFiles(sourcePath, "*.*", SearchOption.AllDirectories))
        {
            var destFile = file.Replace(sourcePath, targetPath);
            CopyFileWithRetry(file, destFile, 5, 500);
        }
    }

    private void CopyFileWithRetry(string sourcePath, string destPath, int maxRetries, int delayMs)
    {
        // With 5 tries and 500 ms, a locked file gets up to 4 waits (about 2 s); the fifth
        // IOException propagates because the filter excludes the last attempt.
        for (int attempt = 1; attempt <= maxRetries; attempt++)
        {
            try
            {
                File.Copy(sourcePath, destPath, true);
                return;
            }
            catch (IOException) when (attempt < maxRetries)
            {
                _logger.LogWarning("File copy attempt {Attempt}/{Max} failed for {Path}, retrying...",
                    attempt, maxRetries, destPath);
                Thread.Sleep(delayMs);
            }
        }
        File.Copy(sourcePath, destPath, true);
    }
}
