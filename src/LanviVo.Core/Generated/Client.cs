/*
 * Maps each API operation onto one call of the private SendAsync, passing the HTTP method, a
 * relative route, an optional JSON body and named query values. SendAsync builds the query string
 * and sends the request through the HttpClient given to the constructor. It then either
 * deserializes the text body into the operation's result type or throws ApiException carrying the
 * status, the raw text and the merged headers. Apart from that HttpClient, the only shared state
 * is the static serializer settings, which are used for bodies in both directions.
 */
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace LanviVo.Core.Generated
{
    /// <summary>
    /// Written by hand in the shape of the NSwag client: relative routes against the HttpClient's
    /// BaseAddress, Newtonsoft.Json with camelCase wire names, <see cref="ApiException"/> for every
    /// non-success status and for an empty body where a result is expected.
    /// </summary>
    public partial class Client : IClient
    {
        /// <summary>
        /// Used both for request bodies and for parsing responses, so a property such as
        /// PackageName is written as "packageName"; being static, the same settings serve every
        /// Client instance.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new()
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        private readonly HttpClient _httpClient;

        /// <summary>
        /// A null client is stored as given and fails only when the first operation reaches
        /// SendAsync.
        /// </summary>
        public Client(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        /// <summary>
        /// Every operation below is a one-line forward to SendAsync; a null optional argument such
        /// as userId drops that parameter, so this call then goes to the bare route with no query
        /// string.
        /// </summary>
        public Task<ICollection<VitalApiDevice>> GetUserDevicesAsync(long? userId = null, CancellationToken cancellationToken = default)
            => SendAsync<ICollection<VitalApiDevice>>(HttpMethod.Get, "api/User/getuserdevices", null, cancellationToken, ("userId", userId));

        public Task<ICollection<VitalApiUser>> GetUsersAsync(CancellationToken cancellationToken = default)
            => SendAsync<ICollection<VitalApiUser>>(HttpMethod.Get, "api/User/getusers", null, cancellationToken);

        /// <summary>
        /// Both values go in the query string of a POST that has no body; a refused login is any
        /// non-success status, which arrives as ApiException with the response headers available on
        /// it.
        /// </summary>
        public Task<int> LoginUserAsync(string? userName = null, string? password = null, CancellationToken cancellationToken = default)
            => SendAsync<int>(HttpMethod.Post, "api/User/loginuser", null, cancellationToken, ("userName", userName), ("password", password));

        public Task<ICollection<VitalApiDevice>> DeviceAllAsync(CancellationToken cancellationToken = default)
            => SendAsync<ICollection<VitalApiDevice>>(HttpMethod.Get, "api/Device", null, cancellationToken);

        /// <summary>
        /// The id is escaped as a single path segment, so "a/b" is sent as "a%2Fb"; a null id makes
        /// Uri.EscapeDataString throw ArgumentNullException before any request is built.
        /// </summary>
        public Task<VitalApiDevice> DeviceAsync(string id, CancellationToken cancellationToken = default)
            => SendAsync<VitalApiDevice>(HttpMethod.Get, "api/Device/" + Uri.EscapeDataString(id), null, cancellationToken);

        /// <summary>
        /// Escaped in the same way as the id above, so a serial containing "/" or "?" stays inside
        /// this one segment.
        /// </summary>
        public Task<VitalApiDevice> SerialAsync(string serialNumber, CancellationToken cancellationToken = default)
            => SendAsync<VitalApiDevice>(HttpMethod.Get, "api/Device/serial/" + Uri.EscapeDataString(serialNumber), null, cancellationToken);

        public Task<VitalApiDevice> UpdatecultureofdeviceAsync(string? deviceSerialNumber = null, CancellationToken cancellationToken = default)
            => SendAsync<VitalApiDevice>(HttpMethod.Post, "api/Device/updatecultureofdevice", null, cancellationToken, ("deviceSerialNumber", deviceSerialNumber));

        public Task<VitalApiDevice> RegisterAsync(string? deviceSerialNumber = null, CancellationToken cancellationToken = default)
            => SendAsync<VitalApiDevice>(HttpMethod.Post, "api/Device/register", null, cancellationToken, ("deviceSerialNumber", deviceSerialNumber));

        public Task<bool> AddusertodeviceAsync(int? userId = null, int? deviceId = null, CancellationToken cancellationToken = default)
            => SendAsync<bool>(HttpMethod.Post, "api/Device/addusertodevice", null, cancellationToken, ("userId", userId), ("deviceId", deviceId));

        public Task<bool> MakeuptodatedeviceAsync(int? deviceId = null, string? packageName = null, CancellationToken cancellationToken = default)
            => SendAsync<bool>(HttpMethod.Post, "api/Device/makeuptodatedevice", null, cancellationToken, ("deviceId", deviceId), ("packageName", packageName));

        /// <summary>
        /// isActive false is still sent, as "isActive=false", because only null values are dropped
        /// from the query.
        /// </summary>
        public Task<VitalApiDevice> ActivatedeviceAsync(bool? isActive = null, int? deviceid = null, CancellationToken cancellationToken = default)
            => SendAsync<VitalApiDevice>(HttpMethod.Post, "api/Device/activatedevice", null, cancellationToken, ("isActive", isActive), ("deviceid", deviceid));

        /// <summary>
        /// The result is parsed from JSON text, so the bytes must arrive as a base64 JSON string,
        /// which Newtonsoft decodes into byte[]; a raw binary body would not parse.
        /// </summary>
        public Task<byte[]> GetRegistrationFileAsync(string? deviceid = null, CancellationToken cancellationToken = default)
            => SendAsync<byte[]>(HttpMethod.Get, "api/Device/getregistrationfile", null, cancellationToken, ("deviceid", deviceid));

        /// <summary>
        /// Newtonsoft serializes a byte[] body as a base64 JSON string rather than sending raw
        /// bytes; null sends the POST with no content at all.
        /// </summary>
        public Task<VitalApiDevice> DeviceAccesBySerialNumberAsync(byte[]? body = null, CancellationToken cancellationToken = default)
            => SendAsync<VitalApiDevice>(HttpMethod.Post, "api/Device/deviceaccesbyserialnumber", body, cancellationToken);

        public Task<VitalApiDevice> AddprogramtodeviceAsync(int? deviceid = null, int? programId = null, int? versionId = null, CancellationToken cancellationToken = default)
            => SendAsync<VitalApiDevice>(HttpMethod.Post, "api/Device/addprogramtodevice", null, cancellationToken, ("deviceid", deviceid), ("programId", programId), ("versionId", versionId));

        public Task<VitalApiDevice> GenerateFileToDeviceAsync(int? deviceId = null, int? programPackageId = null, CancellationToken cancellationToken = default)
            => SendAsync<VitalApiDevice>(HttpMethod.Post, "api/Device/generatefiletodevice", null, cancellationToken, ("deviceId", deviceId), ("programPackageId", programPackageId));

        public Task<VitalApiCulture> Register2Async(string? cultureCode = null, string? vitalCode = null, CancellationToken cancellationToken = default)
            => SendAsync<VitalApiCulture>(HttpMethod.Post, "api/Culture/register", null, cancellationToken, ("cultureCode", cultureCode), ("vitalCode", vitalCode));

        public Task<VitalApiCulture> VocabularyAsync(VitalApiVocubulary? body = null, CancellationToken cancellationToken = default)
            => SendAsync<VitalApiCulture>(HttpMethod.Post, "api/Culture/vocabulary", body, cancellationToken);

        public Task<VitalApiVocubulary> GetlangugedtextAsync(string? id = null, CancellationToken cancellationToken = default)
            => SendAsync<VitalApiVocubulary>(HttpMethod.Get, "api/Culture/getlangugedtext", null, cancellationToken, ("id", id));

        public Task<VitalApiProgram> ProgramregisterwithoutpriceAsync(VitalApiProgram? body = null, CancellationToken cancellationToken = default)
            => SendAsync<VitalApiProgram>(HttpMethod.Post, "api/Program/programregisterwithoutprice", body, cancellationToken);

        /// <summary>
        /// SendAsync formats price with the invariant culture, so 9.5 is sent as "price=9.5" even
        /// where the current culture writes 9,5.
        /// </summary>
        public Task<VitalApiProgram> ProgramregisterwithpriceAsync(double? price = null, VitalApiProgram? body = null, CancellationToken cancellationToken = default)
            => SendAsync<VitalApiProgram>(HttpMethod.Post, "api/Program/programregisterwithprice", body, cancellationToken, ("price", price));

        public Task<VitalApiProgram> ProgramupdatepriceAsync(int? vitalApiProgramId = null, int? versionId = null, double? price = null, CancellationToken cancellationToken = default)
            => SendAsync<VitalApiProgram>(HttpMethod.Post, "api/Program/programupdateprice", null, cancellationToken, ("vitalApiProgramId", vitalApiProgramId), ("versionId", versionId), ("price", price));

        public Task<ICollection<VitalApiProgram>> ProgramsAsync(CancellationToken cancellationToken = default)
            => SendAsync<ICollection<VitalApiProgram>>(HttpMethod.Get, "api/Program/programs", null, cancellationToken);

        /// <summary>
        /// A string result is still parsed as JSON, so the body must be a quoted JSON string; an
        /// unquoted text body makes JsonConvert throw JsonReaderException instead of ApiException.
        /// </summary>
        public Task<string> GetProgramBySkuAsync(string? sku = null, CancellationToken cancellationToken = default)
            => SendAsync<string>(HttpMethod.Get, "api/Program/getprogrambysku", null, cancellationToken, ("sku", sku));

        /// <summary>
        /// userId is a plain int here, so it is always sent, 0 included.
        /// </summary>
        public Task<ICollection<PurchasedProgramDto>> PurchasedAsync(int userId, CancellationToken cancellationToken = default)
            => SendAsync<ICollection<PurchasedProgramDto>>(HttpMethod.Get, "api/Program/purchased", null, cancellationToken, ("userId", userId));

        /// <summary>
        /// Whatever body the server returns is read and then dropped, because SendAsync stops
        /// before parsing when its type argument is object.
        /// </summary>
        public Task PurchaseUrlAsync(int programDbId, CancellationToken cancellationToken = default)
            => SendAsync<object?>(HttpMethod.Get, "api/Program/purchaseurl", null, cancellationToken, ("programDbId", programDbId));

        public Task<VitalApiProgram> ProgrampackagecreatedefaultAsync(int? deviceId = null, CancellationToken cancellationToken = default)
            => SendAsync<VitalApiProgram>(HttpMethod.Post, "api/ProgramPackage/programpackagecreatedefault", null, cancellationToken, ("deviceId", deviceId));

        /// <summary>
        /// The ids are sent as a JSON array such as [3,5]; an empty list still sends [], while null
        /// sends no content at all.
        /// </summary>
        public Task<VitalApiProgram> ProgrampackagecreateAsync(int? deviceId = null, string? packageName = null, bool? isAdviceByDoctor = null, IEnumerable<int>? body = null, CancellationToken cancellationToken = default)
            => SendAsync<VitalApiProgram>(HttpMethod.Post, "api/ProgramPackage/programpackagecreate", body, cancellationToken, ("deviceId", deviceId), ("packageName", packageName), ("isAdviceByDoctor", isAdviceByDoctor));

        public Task<VitalApiProgram> ProgrampackagedeleteAsync(int? deviceId = null, int? packageId = null, CancellationToken cancellationToken = default)
            => SendAsync<VitalApiProgram>(HttpMethod.Post, "api/ProgramPackage/programpackagedelete", null, cancellationToken, ("deviceId", deviceId), ("packageId", packageId));

        public Task<VitalApiProgram> ProgrampackageupdateAsync(int? deviceId = null, string? packageName = null, int? packageId = null, IEnumerable<int>? body = null, CancellationToken cancellationToken = default)
            => SendAsync<VitalApiProgram>(HttpMethod.Post, "api/ProgramPackage/programpackageupdate", body, cancellationToken, ("deviceId", deviceId), ("packageName", packageName), ("packageId", packageId));

        public Task<ICollection<VitalApiProgramPackage>> GetDeviceprogrampackagesAsync(int? deviceId = null, CancellationToken cancellationToken = default)
            => SendAsync<ICollection<VitalApiProgramPackage>>(HttpMethod.Get, "api/ProgramPackage/getdeviceprogrampackages", null, cancellationToken, ("deviceId", deviceId));

        public Task<byte[]> ProgrampackagedevicefileAsync(int? programPackageId = null, CancellationToken cancellationToken = default)
            => SendAsync<byte[]>(HttpMethod.Get, "api/ProgramPackage/programpackagedevicefile", null, cancellationToken, ("programPackageId", programPackageId));

        public Task<string> AddProgramsAsync(int? userId = null, RegisterDeviceProgram? body = null, CancellationToken cancellationToken = default)
            => SendAsync<string>(HttpMethod.Post, "api/Doctor/addprograms", body, cancellationToken, ("userId", userId));

        public Task<string> RegisterDeviceAsync(int? userId = null, RegisterDevice? body = null, CancellationToken cancellationToken = default)
            => SendAsync<string>(HttpMethod.Post, "api/Doctor/registerdevice", body, cancellationToken, ("userId", userId));

        public Task<string> GetUserDataAsync(int? userId = null, CancellationToken cancellationToken = default)
            => SendAsync<string>(HttpMethod.Get, "api/Doctor/getuserdata", null, cancellationToken, ("userId", userId));

        public Task<string> CreateUserAsync(CancellationToken cancellationToken = default)
            => SendAsync<string>(HttpMethod.Post, "api/Doctor/createuser", null, cancellationToken);

        public Task<string> AddProgramsToUserCartAsync(string? programs = null, int? doctorId = null, CancellationToken cancellationToken = default)
            => SendAsync<string>(HttpMethod.Post, "api/Doctor/addprogramstousercart", null, cancellationToken, ("programs", programs), ("doctorId", doctorId));

        /// <summary>
        /// The payload goes out with the camelCase settings; any body that comes back is ignored,
        /// as for every result-less operation.
        /// </summary>
        public Task WoocommerceAsync(WooCommerceWebhookPayload? body = null, CancellationToken cancellationToken = default)
            => SendAsync<object?>(HttpMethod.Post, "api/WooCommerce/woocommerce", body, cancellationToken);

        public Task LangCatAsync(CancellationToken cancellationToken = default)
            => SendAsync<object?>(HttpMethod.Get, "api/WooCommerce/langcat", null, cancellationToken);

        public Task<Product> LangAsync(CancellationToken cancellationToken = default)
            => SendAsync<Product>(HttpMethod.Get, "api/WooCommerce/lang", null, cancellationToken);

        public Task<ICollection<Product>> GetProductsAsync(string? sku = null, CancellationToken cancellationToken = default)
            => SendAsync<ICollection<Product>>(HttpMethod.Get, "api/WooCommerce/getproducts", null, cancellationToken, ("sku", sku));

        public Task<string> UpdateProductsAsync(string? id = null, CancellationToken cancellationToken = default)
            => SendAsync<string>(HttpMethod.Post, "api/WooCommerce/updateproducts", null, cancellationToken, ("id", id));

        public Task<string> SyncProductAsync(string? id = null, int? count = null, CancellationToken cancellationToken = default)
            => SendAsync<string>(HttpMethod.Post, "api/WooCommerce/syncproduct", null, cancellationToken, ("id", id), ("count", count));

        public Task<ICollection<ProductCategory>> GetCategoriesAsync(CancellationToken cancellationToken = default)
            => SendAsync<ICollection<ProductCategory>>(HttpMethod.Get, "api/WooCommerce/getcategories", null, cancellationToken);

        /// <summary>
        /// Query values that are null are left out. A result type of object means the operation
        /// returns nothing, so an empty body is accepted only there.
        /// </summary>
        private async Task<T> SendAsync<T>(HttpMethod method, string route, object? body, CancellationToken cancellationToken, params (string Name, object? Value)[] query)
        {
            var url = new StringBuilder(route);
            // The separator turns into "&" only after a value has been written, so skipped nulls
            // never leave a stray "&"; for ("deviceId", 7), ("packageName", null),
            // ("isAdviceByDoctor", true) the URL gains "?deviceId=7&isAdviceByDoctor=true".
            var separator = '?';
            foreach (var (name, value) in query)
            {
                // Only null is skipped; an empty string is still sent, as "name=".
                if (value is null) continue;
                // Bools are spelled out because Convert.ToString(true) gives "True"; other values
                // use the invariant culture, so decimals always use a dot.
                var text = value is bool b ? (b ? "true" : "false") : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                // Name and value are both escaped, so "a b&c" becomes "a%20b%26c" and cannot split
                // into extra parameters.
                url.Append(separator).Append(Uri.EscapeDataString(name)).Append('=').Append(Uri.EscapeDataString(text!));
                separator = '&';
            }

            // The request, and with it any content, is disposed when the method returns.
            using var request = new HttpRequestMessage(method, url.ToString());
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Content is attached only for a non-null body; StringContent labels it
            // application/json with a UTF-8 charset.
            if (body is not null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body, JsonSettings), Encoding.UTF8, "application/json");

            // ResponseContentRead buffers the whole body before this returns, so the read below
            // comes from memory; ConfigureAwait(false) lets the continuation run without the
            // caller's synchronization context, such as a UI thread.
            using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken).ConfigureAwait(false);
            // Response headers and content headers are merged into one case-insensitive lookup, so
            // a caller can find "retry-after" under any casing.
            var headers = response.Headers.Concat(response.Content.Headers)
                .ToDictionary(h => h.Key, h => h.Value, StringComparer.OrdinalIgnoreCase);
            var status = (int)response.StatusCode;
            // The body is read before the status check so that a failure's text reaches
            // ApiException.
            var responseText = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            // Any status outside 200–299 throws; for example, 404 gives a message ending "(404).",
            // with no inner exception.
            if (!response.IsSuccessStatusCode)
                throw new ApiException("The HTTP status code of the response was not expected (" + status + ").", status, responseText, headers, null);

            // Result-less operations return here without parsing, so an empty or non-JSON body
            // never fails them.
            if (typeof(T) == typeof(object))
                return default!;

            // A blank or whitespace-only body, or the JSON literal null, yields null for reference
            // result types, which the next check turns into ApiException with the 2xx status that
            // came with it.
            var result = string.IsNullOrWhiteSpace(responseText) ? default : JsonConvert.DeserializeObject<T>(responseText, JsonSettings);
            if (result is null)
                throw new ApiException("Response was null which was not expected.", status, responseText, headers, null);
            return result;
        }
    }

    public partial class ApiException : Exception
    {
        /// <summary>
        /// The HTTP status as a number: 404 for a failed call, or the success code when an expected
        /// result was empty.
        /// </summary>
        public int StatusCode { get; }

        /// <summary>
        /// The raw response text as read, possibly empty and never parsed.
        /// </summary>
        public string? Response { get; }

        public IReadOnlyDictionary<string, IEnumerable<string>> Headers { get; }

        public ApiException(string message, int statusCode, string? response, IReadOnlyDictionary<string, IEnumerable<string>> headers, Exception? innerException)
            : base(message, innerException)
        {
            StatusCode = statusCode;
            Response = response;
            Headers = headers;
        }
    }
}
