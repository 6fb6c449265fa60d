// Stand-in for the Vital API server and the WooCommerce shop, for tests and local runs:
// `dotnet run --project stubs/VitalApiServer -- --urls http://127.0.0.1:5080`.
using VitalApiServer;

VitalApiServerHost.Create(args).Run();
