/*
 * Contract for an update cycle that checks, downloads and applies a new version, with progress
 * reporting.
 */
using System;
using System.Threading.Tasks;

namespace LanviVo.Core.Interfaces
{
    public interface IUpdateService
    {
        Task<bool> CheckForUpdateAsync();
        Task DownloadUpdateAsync(IProgress<double>? progress = null);
        /// <summary>
        /// Unlike the download step, progress is required here.
        /// </summary>
        Task ApplyUpdateAsync(IProgress<double> progress);
        bool IsUpdateReady { get; }
        string CurrentVersion { get; }
    }
}
