namespace LanviVo.Core.Generated
{
    /// <summary>
    /// Data types of the NSwag client, written by hand with the members the app reads; the
    /// client's serializer gives them camelCase wire names.
    /// </summary>
    public partial class VitalApiDevice
    {
        public int Id { get; set; }
        public string SerialNumber { get; set; } = string.Empty;
        public int UserId { get; set; }
        public string? Status { get; set; }
        /// <summary>JSON list of the device's package ids.</summary>
        public string? ProgramPackageIds { get; set; }
        /// <summary>JSON list of the program ids bought for the device.</summary>
        public string? ProgramId { get; set; }
    }

    public partial class VitalApiProgramPackage
    {
        public int Id { get; set; }
        public string? PackageName { get; set; }
        /// <summary>JSON list of the package's program ids.</summary>
        public string? ProgramIds { get; set; }
    }

    public partial class VitalApiProgram
    {
        public int Id { get; set; }
        public string? Name { get; set; }
    }

    public partial class PurchasedProgramDto
    {
        public int ProgramDbId { get; set; }
        public int ProgramId { get; set; }
        public bool IsPurchased { get; set; }
        public string PurchaseUrl { get; set; } = string.Empty;
    }

    public partial class VitalApiUser { }

    public partial class VitalApiCulture { }

    public partial class VitalApiVocubulary { }

    public partial class RegisterDeviceProgram { }

    public partial class RegisterDevice { }

    public partial class WooCommerceWebhookPayload { }

    public partial class Product { }

    public partial class ProductCategory { }
}
