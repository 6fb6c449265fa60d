/*
 * Contract listing all volume roots that share one volume's physical disk.
 */
using System.Collections.Generic;

namespace LanviVo.Core.Interfaces
{
    public interface ISiblingVolumeEnumerator
    {
        IReadOnlyList<string> GetAllVolumeRootsOnSamePhysicalDisk(string oneVolumeName);
    }
}
