namespace LanviVo.Core.Generated
{
    /// <summary>Generated NSwag client interface</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("NSwag", "14.7.0.0 (NJsonSchema v11.6.0.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial interface IClient
    {
        /// <returns>Success</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<System.Collections.Generic.ICollection<VitalApiDevice>> GetUserDevicesAsync(long? userId = null, System.Threading.CancellationToken cancellationToken = default);

        /// <returns>Success</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<System.Collections.Generic.ICollection<VitalApiUser>> GetUsersAsync(System.Threading.CancellationToken cancellationToken = default);

        /// <param name="userName">String</param>
        /// <param name="password">String</param>
        /// <returns>Success</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<int> LoginUserAsync(string? userName = null, string? password = null, System.Threading.CancellationToken cancellationToken = default);

        /// <returns>Success</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<System.Collections.Generic.ICollection<VitalApiDevice>> DeviceAllAsync(System.Threading.CancellationToken cancellationToken = default);

        /// <returns>Success</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<VitalApiDevice> DeviceAsync(string id, System.Threading.CancellationToken cancellationToken = default);

        /// <returns>Success</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<VitalApiDevice> SerialAsync(string serialNumber, System.Threading.CancellationToken cancellationToken = default);

        /// <param name="deviceSerialNumber">String</param>
        /// <returns>Success</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<VitalApiDevice> UpdatecultureofdeviceAsync(string? deviceSerialNumber = null, System.Threading.CancellationToken cancellationToken = default);

        /// <param name="deviceSerialNumber">String</param>
        /// <returns>Success</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<VitalApiDevice> RegisterAsync(string? deviceSerialNumber = null, System.Threading.CancellationToken cancellationToken = default);

        /// <returns>Success</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<bool> AddusertodeviceAsync(int? userId = null, int? deviceId = null, System.Threading.CancellationToken cancellationToken = default);

        /// <returns>Success</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<bool> MakeuptodatedeviceAsync(int? deviceId = null, string? packageName = null, System.Threading.CancellationToken cancellationToken = default);

        /// <returns>Success</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<VitalApiDevice> ActivatedeviceAsync(bool? isActive = null, int? deviceid = null, System.Threading.CancellationToken cancellationToken = default);

        /// <param name="deviceid">String</param>
        /// <returns>Success</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<byte[]> GetRegistrationFileAsync(string? deviceid = null, System.Threading.CancellationToken cancellationToken = default);

        /// <param name="body">contentType: application/json ; writeSample: {"slug":"","id":0,"isAdviceByDoctor":true,"fileUploadStateArray":0,"isOpenUploadRequest":true,"extraDataState":0,"name":"","serialNumber":"","manufactured":"","registered":"","lastSynced":"","fwVersion":"","iotToken":"","isRestricted":true,"isActive":true,"restrictedDesciption":"","culture":"","cultureVocabularyId":"","vitalCode":"","webSharedLink":"","isLimitedUpdateAccess":true,"isRegistered":true,"registrationKey":"","registrationHash":"","created":"","updated":"","isChange":true,"userDevices":[[{"user":{"id":0,"firstName":"","lastName":"","email":"","password":"","middleName":"","isDeleted":true,"isPendingActivation":true,"roleGroup":[[{"prop":""}]],"lastModified":"","userVocabularyURL":"","culture":"","vitalCode":"","registrationCode":"","isRegistered":true,"createDate":"","lastOrder":""},"deviceGroupId":0,"deviceGroupName":"","programPackageId":0}]],"userConnectedDevices":[],"fileUploadState":[[{"prop":0}]],"extraData":[[{"prop":0}]],"cultureVocabulary":{"id":0,"cultureId":0,"culture":{"code":"","name":"","englishName":"","id":0},"keyValueList":"","vocabulary":[[{"prop":""}]]}}</param>
        /// <returns>Success</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<VitalApiDevice> DeviceAccesBySerialNumberAsync(byte[]? body = null, System.Threading.CancellationToken cancellationToken = default);

        /// <returns>Success</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<VitalApiDevice> AddprogramtodeviceAsync(int? deviceid = null, int? programId = null, int? versionId = null, System.Threading.CancellationToken cancellationToken = default);

        /// <returns>Success</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<VitalApiDevice> GenerateFileToDeviceAsync(int? deviceId = null, int? programPackageId = null, System.Threading.CancellationToken cancellationToken = default);

        /// <param name="cultureCode">String</param>
        /// <param name="vitalCode">String</param>
        /// <returns>Success</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<VitalApiCulture> Register2Async(string? cultureCode = null, string? vitalCode = null, System.Threading.CancellationToken cancellationToken = default);

        /// <param name="body">contentType: application/json ; writeSample: {"code":"","name":"","englishName":"","id":0}</param>
        /// <returns>Success</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<VitalApiCulture> VocabularyAsync(VitalApiVocubulary? body = null, System.Threading.CancellationToken cancellationToken = default);

        /// <param name="id">String</param>
        /// <returns>Success</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<VitalApiVocubulary> GetlangugedtextAsync(string? id = null, System.Threading.CancellationToken cancellationToken = default);

        /// <param name="body">contentType: application/json ; writeSample: {"name":"","versionId":0,"price":0,"id":0,"slug":"","isAdviceByDoctor":true,"fileUploadStateArray":0,"isOpenUploadRequest":true,"extraDataState":0,"productCategories":[],"productVersions":[[{"prop":{}}]],"useNotes":""}</param>
        /// <returns>Success</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<VitalApiProgram> ProgramregisterwithoutpriceAsync(VitalApiProgram? body = null, System.Threading.CancellationToken cancellationToken = default);

        /// <param name="price">Double</param>
        /// <param name="body">contentType: application/json ; writeSample: {"name":"","versionId":0,"price":0,"id":0,"slug":"","isAdviceByDoctor":true,"fileUploadStateArray":0,"isOpenUploadRequest":true,"extraDataState":0,"productCategories":[],"productVersions":[[{"prop":{}}]],"useNotes":""}</param>
        /// <returns>Success</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<VitalApiProgram> ProgramregisterwithpriceAsync(double? price = null, VitalApiProgram? body = null, System.Threading.CancellationToken cancellationToken = default);

        /// <returns>Success</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<VitalApiProgram> ProgramupdatepriceAsync(int? vitalApiProgramId = null, int? versionId = null, double? price = null, System.Threading.CancellationToken cancellationToken = default);

        /// <returns>Success</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<System.Collections.Generic.ICollection<VitalApiProgram>> ProgramsAsync(System.Threading.CancellationToken cancellationToken = default);

        /// <param name="sku">String</param>
        /// <returns>Success</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<string> GetProgramBySkuAsync(string? sku = null, System.Threading.CancellationToken cancellationToken = default);

        /// <returns>Success</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<System.Collections.Generic.ICollection<PurchasedProgramDto>> PurchasedAsync(int userId, System.Threading.CancellationToken cancellationToken = default);

        /// <returns>OK</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task PurchaseUrlAsync(int programDbId, System.Threading.CancellationToken cancellationToken = default);

        /// <returns>Success</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<VitalApiProgram> ProgrampackagecreatedefaultAsync(int? deviceId = null, System.Threading.CancellationToken cancellationToken = default);

        /// <param name="body">contentType: application/json ; writeSample: [2]</param>
        /// <returns>Success</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<VitalApiProgram> ProgrampackagecreateAsync(int? deviceId = null, string? packageName = null, bool? isAdviceByDoctor = null, System.Collections.Generic.IEnumerable<int>? body = null, System.Threading.CancellationToken cancellationToken = default);

        /// <returns>Success</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<VitalApiProgram> ProgrampackagedeleteAsync(int? deviceId = null, int? packageId = null, System.Threading.CancellationToken cancellationToken = default);

        /// <param name="body">contentType: application/json ; writeSample: [2]</param>
        /// <returns>Success</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<VitalApiProgram> ProgrampackageupdateAsync(int? deviceId = null, string? packageName = null, int? packageId = null, System.Collections.Generic.IEnumerable<int>? body = null, System.Threading.CancellationToken cancellationToken = default);

        /// <returns>Success</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<System.Collections.Generic.ICollection<VitalApiProgramPackage>> GetDeviceprogrampackagesAsync(int? deviceId = null, System.Threading.CancellationToken cancellationToken = default);

        /// <returns>Success</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<byte[]> ProgrampackagedevicefileAsync(int? programPackageId = null, System.Threading.CancellationToken cancellationToken = default);

        /// <param name="userId">程序添加者ID</param>
        /// <param name="body">程序透传型</param>
        /// <returns>成功</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<string> AddProgramsAsync(int? userId = null, RegisterDeviceProgram? body = null, System.Threading.CancellationToken cancellationToken = default);

        /// <param name="userId">程序添加者ID</param>
        /// <returns>成功</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<string> RegisterDeviceAsync(int? userId = null, RegisterDevice? body = null, System.Threading.CancellationToken cancellationToken = default);

        /// <param name="userId">她的数据</param>
        /// <returns>成功</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<string> GetUserDataAsync(int? userId = null, System.Threading.CancellationToken cancellationToken = default);

        /// <returns>成功</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<string> CreateUserAsync(System.Threading.CancellationToken cancellationToken = default);

        /// <returns>成功</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<string> AddProgramsToUserCartAsync(string? programs = null, int? doctorId = null, System.Threading.CancellationToken cancellationToken = default);

        /// <returns>Success</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task WoocommerceAsync(WooCommerceWebhookPayload? body = null, System.Threading.CancellationToken cancellationToken = default);

        /// <returns>Success</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task LangCatAsync(System.Threading.CancellationToken cancellationToken = default);

        /// <returns>Success</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<Product> LangAsync(System.Threading.CancellationToken cancellationToken = default);

        /// <returns>Success</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<System.Collections.Generic.ICollection<Product>> GetProductsAsync(string? sku = null, System.Threading.CancellationToken cancellationToken = default);

        /// <returns>Success</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<string> UpdateProductsAsync(string? id = null, System.Threading.CancellationToken cancellationToken = default);

        /// <param name="id">String</param>
        /// <returns>Success</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<string> SyncProductAsync(string? id = null, int? count = null, System.Threading.CancellationToken cancellationToken = default);

        /// <returns>Success</returns>
        /// <exception cref="ApiException">A server side error occurred.</exception>
        System.Threading.Tasks.Task<System.Collections.Generic.ICollection<ProductCategory>> GetCategoriesAsync(System.Threading.CancellationToken cancellationToken = default);
    }
}
