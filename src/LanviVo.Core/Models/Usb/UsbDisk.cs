using System.Linq;

namespace LanviVo.Core.Models.Usb
{
    public class UsbDisk
    {
        /// <summary>
        /// The identifier of the device.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// The mechanical or electrical model name of the device.
        /// </summary>
        public string Model { get; set; } = string.Empty;

        /// <summary>
        /// The volume of the device.
        /// </summary>
        public string Volume { get; set; } = string.Empty;

        /// <summary>
        /// How much free space, in bytes, does this device have.
        /// </summary>
        public ulong FreeSpace { get; set; }

        /// <summary>
        /// The size, in bytes, from the mass storage device.
        /// </summary>
        public ulong Size { get; set; }

        /// <summary>
        /// Sizes use integer division, so 1,572,864 bytes shows as 1 MB; an empty Name skips all
        /// other fields.
        /// </summary>
        public override string ToString()
        {
            if (string.IsNullOrEmpty(Name))
                return "(unknown)";

            // Binary megabytes: 1024 × 1024 = 1,048,576 bytes per MB.
            var freeMB = FreeSpace / (1024UL * 1024);
            var totalMB = Size / (1024UL * 1024);

            return $"{Name} [{Volume}] ({freeMB:N0} MB free / {totalMB:N0} MB total) - {Model}";
        }
    }
}
