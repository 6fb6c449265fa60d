/*
 * Tests the Windows platform parts without hardware: password-protected zip round trips, parsing
 * of USB volume-removal messages, and finding the sibling volume of a stick that holds startdir.
 * The volume lookup takes an ISiblingVolumeEnumerator. The nested Volumes class answers it with
 * fixed folder paths as the volumes on one disk.
 */
using System.Runtime.InteropServices;
using LanviVo.Core.Interfaces;
using LanviVo.Core.Services;
using LanviVo.Platform.Windows;
using LanviVo.Platform.Windows.Usb;
using Microsoft.Extensions.Logging.Abstractions;

namespace LanviVo.Tests;

public class PlatformTests
{
    [Fact]
    public void ZipExtractor_RestoresFilesWithTheRightPasswordAndFailsWithAWrongOne()
    {
        using var dir = new TempFolder();
        var source = dir.Sub("source");
        Directory.CreateDirectory(Path.Combine(source, "000"));
        File.WriteAllText(Path.Combine(source, "000", "a.vbp"), "program A");
        File.WriteAllText(Path.Combine(source, "readme.txt"), "top");
        var zip = Path.Combine(dir.Path, "p.zip");
        var extractor = new ZipExtractor(NullLogger<ZipExtractor>.Instance);

        // The device serial is the zip password, and every entry must be encrypted with a 256-bit
        // AES key.
        extractor.CreatePasswordProtectedZip(source, zip, "VB000001-AAAA0001");
        using (var created = new ICSharpCode.SharpZipLib.Zip.ZipFile(zip))
            Assert.All(created.Cast<ICSharpCode.SharpZipLib.Zip.ZipEntry>(), entry => Assert.Equal(256, entry.AESKeySize));
        extractor.Extract(zip, dir.Sub("out"), "VB000001-AAAA0001");

        Assert.Equal("program A", File.ReadAllText(Path.Combine(dir.Path, "out", "000", "a.vbp")));
        Assert.Equal("top", File.ReadAllText(Path.Combine(dir.Path, "out", "readme.txt")));
        // Any exception type is accepted for a wrong password.
        Assert.ThrowsAny<Exception>(() => extractor.Extract(zip, dir.Sub("wrong"), "not-the-serial"));
    }

    [Fact]
    public void UsbDetection_RaisesLeftForAVolumeRemovalMessage()
    {
        using var service = new WindowsUsbDetectionService(NullLogger<WindowsUsbDetectionService>.Instance);
        UsbDeviceChangedEventArgs? raised = null;
        service.DeviceChanged += (_, e) => raised = e;

        // DEV_BROADCAST_VOLUME: size, device type (2 = volume), reserved, unit mask (bit 4 = E:), flags.
        var message = Marshal.AllocHGlobal(20);
        try
        {
            // Five 32-bit ints fill the 20 bytes. The unit mask 1 << 4 sets bit 4, which the
            // comment above maps to E:.
            Marshal.Copy(new[] { 20, 2, 0, 1 << 4, 0 }, 0, message, 5);
            // 0x0219 is the Win32 WM_DEVICECHANGE message and 0x8004 is DBT_DEVICEREMOVECOMPLETE,
            // with the structure passed as lParam.
            service.ProcessWindowMessage(0, 0x0219, 0x8004, message);
        }
        finally
        {
            // The buffer is freed even if processing throws.
            Marshal.FreeHGlobal(message);
        }

        Assert.NotNull(raised);
        Assert.Equal(UsbStateChange.Left, raised.State);
        Assert.Equal("E:", raised.Disk.Name);
    }

    [Fact]
    public void ResolveRootHavingStartdir_PicksTheSiblingVolumeThatHoldsStartdir()
    {
        using var dir = new TempFolder();
        var dataVolume = dir.Sub("data");
        var mainVolume = dir.Sub("main");
        Directory.CreateDirectory(Path.Combine(mainVolume, "startdir"));

        // The main volume is passed with a trailing slash but expected back without it. With only
        // the data volume, nothing holds startdir and the result is null.
        Assert.Equal(mainVolume, VitalDeviceLayout.ResolveRootHavingStartdir(dataVolume, new Volumes(dataVolume, mainVolume + "/")));
        Assert.Null(VitalDeviceLayout.ResolveRootHavingStartdir(dataVolume, new Volumes(dataVolume)));
    }

    private sealed class Volumes(params string[] roots) : ISiblingVolumeEnumerator
    {
        /// <summary>
        /// Ignores the volume name and returns the given roots as every volume on the same disk.
        /// </summary>
        public IReadOnlyList<string> GetAllVolumeRootsOnSamePhysicalDisk(string oneVolumeName) => roots;
    }
}
