namespace LanviVo.Core.Models.Enums
{
    /// <summary>
    /// Determines the operation to do with the UploadSectionVM, it should reflect to the apperance of the upload tab
    /// </summary>
    public enum DeviceTabState
    {
        /// <summary>
        /// Each state selects how the upload tab in UploadSectionVM looks.
        /// </summary>
        DeviceRegistration,
        DeviceSummary,
        DeviceNotFound,
        DeviceUpload,
        NewProgramPackage,
    }
}
