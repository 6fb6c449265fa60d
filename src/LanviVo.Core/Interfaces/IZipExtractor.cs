namespace LanviVo.Core.Interfaces
{
    /// <summary>
    /// The password is required because the archive is password protected.
    /// </summary>
    public interface IZipExtractor
    {
        /// <summary>
        /// Kicsomagolja a megadott jelszóval védett zip fájlt a megadott mappába.
        /// </summary>
        void Extract(string zipPath, string outputDir, string password);
    }
}
