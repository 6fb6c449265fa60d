/*
 * Extracts password-protected ZIP archives into a directory and builds AES-encrypted archives from
 * a directory tree, using SharpZipLib. Extraction resolves each entry against the output directory
 * and skips any entry whose path would land outside it.
 */
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Extensions.Logging;
using LanviVo.Core.Interfaces;

namespace LanviVo.Platform.Windows;

public class ZipExtractor : IZipExtractor
{
    private readonly ILogger<ZipExtractor> _logger;

    public ZipExtractor(ILogger<ZipExtractor> logger)
    {
        _logger = logger;
    }

    public void Extract(string zipPath, string outputDir, string password)
    {
        using var zipFile = new ZipFile(zipPath);
        zipFile.Password = password;

        // An empty outputDir means the current directory; trimming the trailing separator lets
        // TryGetEntryPath append exactly one.
        var baseDir = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(string.IsNullOrEmpty(outputDir) ? "." : outputDir));

        foreach (ZipEntry entry in zipFile)
        {
            if (!TryGetEntryPath(baseDir, entry.Name, out var outputPath))
            {
                _logger.LogWarning("Skipping ZIP entry outside the output directory: {Entry}", entry.Name);
                continue;
            }

            if (!entry.IsFile)
            {
                Directory.CreateDirectory(outputPath);
                continue;
            }
            var outputDirPath = Path.GetDirectoryName(outputPath);
            if (outputDirPath != null)
                Directory.CreateDirectory(outputDirPath);

            using var stream = zipFile.GetInputStream(entry);
            // File.Create overwrites any file already at the target path.
            using var fileStream = File.Create(outputPath);
            stream.CopyTo(fileStream);
        }

        // Count covers every entry in the archive, including skipped entries and directories.
        _logger.LogInformation("Extracted {Count} entries from ZIP", zipFile.Count);
    }

    /// <summary>
    /// Accepts a path only if it lies inside baseDir or is baseDir itself, compared
    /// case-insensitively. With baseDir C:\out, "a/b.txt" gives C:\out\a\b.txt and passes,
    /// "../x.txt" gives C:\x.txt and fails, and the separator in the prefix stops C:\out2\x.txt
    /// from passing.
    /// </summary>
    private static bool TryGetEntryPath(string baseDir, string entryName, out string fullPath)
    {
        fullPath = Path.GetFullPath(Path.Combine(baseDir, entryName));
        var prefix = baseDir + Path.DirectorySeparatorChar;
        return fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            || string.Equals(Path.TrimEndingDirectorySeparator(fullPath), baseDir, StringComparison.OrdinalIgnoreCase);
    }

    public void CreatePasswordProtectedZip(string sourceDir, string zipPath, string password)
    {
        using var fileStream = File.Create(zipPath);
        using var zipStream = new ZipOutputStream(fileStream);

        zipStream.Password = password;
        // Level 5 is a middle setting on SharpZipLib's 0 to 9 compression scale.
        zipStream.SetLevel(5);

        // Only files are listed, so empty directories are not stored; entry names are paths
        // relative to sourceDir.
        var files = Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories);
        foreach (var file in files)
        {
            var relativePath = Path.GetRelativePath(sourceDir, file);
            // Each entry is AES-256 encrypted, not with the legacy ZIP stream cipher.
            var entry = new ZipEntry(relativePath) { AESKeySize = 256 };
            zipStream.PutNextEntry(entry);

            using var fileReader = File.OpenRead(file);
            fileReader.CopyTo(zipStream);
            zipStream.CloseEntry();
        }

        _logger.LogInformation("Created ZIP with {Count} files", files.Length);
    }
}
