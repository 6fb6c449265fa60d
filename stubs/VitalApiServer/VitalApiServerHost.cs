// Stand-in for the Vital API server and the WooCommerce shop, for tests and local runs:
// REST routes, the SignalR hub at /signalr, the shop pages and the test-only pay/notify routes.
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;

namespace VitalApiServer;

public static class VitalApiServerHost
{
    // After `await app.StartAsync()`, app.Urls holds the real bound address (port 0 resolved), e.g. app.Urls.First().
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5080");
        builder.Services.AddSignalR();
        builder.Services.AddSingleton(VitalApiState.Load());
        var app = builder.Build();
        var state = app.Services.GetRequiredService<VitalApiState>();
        var hub = app.Services.GetRequiredService<IHubContext<VitalHub>>();
        var empty = Results.Ok();
        var notFound = Results.NotFound();

        app.MapHub<VitalHub>("/signalr");

        // User
        app.MapPost("api/User/loginuser", (HttpContext ctx, string? userName, string? password) =>
        {
            (int id, int retry) result;
            lock (state.Lock) result = state.Login(userName ?? "", password ?? "", DateTime.UtcNow);
            if (result.retry == 0) return Results.Json(result.id);
            ctx.Response.Headers.RetryAfter = result.retry.ToString();
            return Results.StatusCode(429);
        });
        app.MapGet("api/User/getuserdevices", (int userId) => { lock (state.Lock) return state.Devices.Where(d => d.UserId == userId).ToList(); });

        // Device
        app.MapGet("api/Device/serial/{serialNumber}", (string serialNumber) => { lock (state.Lock) return state.DeviceBySerial(serialNumber) is { } device ? Results.Json(device) : notFound; });
        app.MapPost("api/Device/register", (string deviceSerialNumber) =>
        {
            lock (state.Lock)
            {
                if (state.DeviceBySerial(deviceSerialNumber) is { } device) return device;
                device = new Device { Id = state.Devices.Select(x => x.Id).DefaultIfEmpty().Max() + 1, SerialNumber = deviceSerialNumber };
                state.Devices.Add(device);
                return device;
            }
        });
        app.MapGet("api/Device/getregistrationfile", (int deviceid) => { lock (state.Lock) return state.DeviceById(deviceid) is { } device ? Results.Json(VitalApiState.RegistrationFile(device)) : notFound; });
        app.MapPost("api/Device/addusertodevice", (int userId, int deviceId) =>
        {
            lock (state.Lock)
            {
                if (state.DeviceById(deviceId) is not { } device || (userId != 0 && state.Users.All(u => u.Id != userId))) return notFound;
                device.UserId = userId;
                return Results.Json(true);
            }
        });
        app.MapPost("api/Device/makeuptodatedevice", (int deviceId, string? packageName) =>
        {
            lock (state.Lock)
            {
                if (state.DeviceById(deviceId) is not { } device) return notFound;
                if (!string.IsNullOrEmpty(packageName)) device.Status = packageName;
                return Results.Json(true);
            }
        });

        // Program
        app.MapGet("api/Program/programs", () => { lock (state.Lock) return state.Programs.Select(p => new { p.Id, Name = VitalApiState.Text(p.Names, "en") }).ToList(); });
        app.MapGet("api/Program/localizedprograms", (string? lang) =>
        {
            lock (state.Lock)
                return state.Programs.Select(p => new
                {
                    p.Id, p.ProgramId, p.VersionId, p.Price, p.MainCategoryId, p.CategoryId, p.SubCategoryId, p.HashString, p.DescId, p.TotalSecond,
                    MainCategoryName = VitalApiState.Text(p.MainCategoryNames, lang), CategoryName = VitalApiState.Text(p.CategoryNames, lang),
                    SubCategoryName = VitalApiState.Text(p.SubCategoryNames, lang), ProductName = VitalApiState.Text(p.Names, lang),
                }).ToList();
        });
        app.MapGet("api/Program/purchased", (HttpRequest req, int userId) =>
        {
            lock (state.Lock)
            {
                var orders = state.Orders.Where(o => o.UserId == userId).OrderBy(o => o.Id).ToList();
                return orders.SelectMany(o => o.ProgramIds).Distinct().Select(state.ProgramByDbId).OfType<VitalProgram>().Select(p => new
                {
                    ProgramDbId = p.Id, p.ProgramId, IsPurchased = orders.Any(o => o.Paid && o.ProgramIds.Contains(p.Id)),
                    PurchaseUrl = $"{req.Scheme}://{req.Host}/cart/?add-to-cart={p.ProgramId}",
                }).ToList();
            }
        });

        // ProgramPackage
        static object Pack(Package p) => new { p.Id, p.PackageName, ProgramIds = VitalApiState.ListJson(p.ProgramIds) };
        static async Task<List<int>> ReadIds(HttpRequest req)
        {
            var text = await new StreamReader(req.Body).ReadToEndAsync();
            return string.IsNullOrWhiteSpace(text) ? new() : JsonSerializer.Deserialize<List<int>>(text) ?? new();
        }
        app.MapGet("api/ProgramPackage/getdeviceprogrampackages", (int deviceId) =>
        {
            lock (state.Lock) return state.DeviceById(deviceId) is null ? notFound : Results.Json(state.Packages.Where(p => p.DeviceId == deviceId).Select(Pack).ToList());
        });
        app.MapPost("api/ProgramPackage/programpackagecreate", async (HttpRequest req, int deviceId, string? packageName, bool? isAdviceByDoctor) =>
        {
            var ids = await ReadIds(req);
            lock (state.Lock)
            {
                if (state.DeviceById(deviceId) is not { } device) return notFound;
                var id = Math.Max(100, state.Packages.Select(p => p.Id).DefaultIfEmpty().Max()) + 1;
                state.Packages.Add(new Package { Id = id, DeviceId = deviceId, PackageName = packageName ?? "", ProgramIds = ids });
                state.Sync(device);
                return empty;
            }
        });
        app.MapPost("api/ProgramPackage/programpackageupdate", async (HttpRequest req, int deviceId, string? packageName, int packageId) =>
        {
            var ids = await ReadIds(req);
            lock (state.Lock)
            {
                if (state.DeviceById(deviceId) is not { } device || state.Packages.FirstOrDefault(p => p.Id == packageId && p.DeviceId == deviceId) is not { } package) return notFound;
                if (!string.IsNullOrEmpty(packageName)) package.PackageName = packageName;
                package.ProgramIds = ids;
                state.Sync(device);
                return empty;
            }
        });
        app.MapPost("api/ProgramPackage/programpackagedelete", (int deviceId, int packageId) =>
        {
            lock (state.Lock)
            {
                if (state.DeviceById(deviceId) is not { } device || state.Packages.RemoveAll(p => p.Id == packageId && p.DeviceId == deviceId) == 0) return notFound;
                state.Sync(device);
                return empty;
            }
        });
        app.MapGet("api/ProgramPackage/programpackagedevicefile", (int programPackageId) =>
        {
            lock (state.Lock)
            {
                if (state.Packages.FirstOrDefault(p => p.Id == programPackageId) is not { } package || state.DeviceById(package.DeviceId) is not { } device) return notFound;
                var programs = package.ProgramIds.Select(state.ProgramByDbId).OfType<VitalProgram>().ToList();
                return programs.Count == 0 ? Results.NoContent() : Results.File(VitalApiState.PackageFile(device.SerialNumber, programs), "application/zip", $"package-{package.Id}.zip");
            }
        });

        // Shop (never takes money)
        static IResult Page(string text, int status = 200) =>
            Results.Content($"<!DOCTYPE html><html><body><p>{System.Net.WebUtility.HtmlEncode(text)}</p></body></html>", "text/html; charset=utf-8", null, status);
        app.MapGet("cart", (HttpContext ctx) =>
        {
            var serial = ctx.Request.Query["DeviceSerial"].ToString();
            var wanted = ctx.Request.Query["add-to-cart"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            Order order;
            lock (state.Lock)
            {
                if (state.DeviceBySerial(serial) is not { UserId: > 0 } device) return Page("Cart: unknown device or device has no owner", 404);
                var ids = wanted.Select(w => state.Programs.FirstOrDefault(p => p.ProgramId.ToString() == w)?.Id).OfType<int>().Distinct().ToList();
                if (ids.Count == 0) return Page("Cart: no known products", 404);
                // The order is recorded, unpaid, as soon as the cart page is requested, whereas
                // WooCommerce only puts items in the shopper's cart here and creates an order at
                // checkout.
                order = new Order { Id = state.Orders.Select(o => o.Id).DefaultIfEmpty().Max() + 1, UserId = device.UserId, DeviceId = device.Id, ProgramIds = ids };
                state.Orders.Add(order);
            }
            ctx.Response.Headers["X-Order-Id"] = order.Id.ToString();
            return Page($"Cart: order {order.Id}, programs [{string.Join(",", order.ProgramIds)}], unpaid");
        });
        app.MapGet("my-account", () => Page("My account (stand-in shop)"));

        // Test-only
        app.MapPost("test/orders/{id:long}/pay", async (long id) =>
        {
            Order? order;
            List<string> shopIds;
            lock (state.Lock)
            {
                order = state.Orders.FirstOrDefault(x => x.Id == id);
                if (order == null) return notFound;
                order.Paid = true;
                if (state.DeviceById(order.DeviceId) is { } device) state.Sync(device);
                shopIds = order.ProgramIds.Select(state.ProgramByDbId).OfType<VitalProgram>().Select(p => p.ProgramId.ToString()).ToList();
            }
            var group = hub.Clients.Group($"user-{order.UserId}");
            await group.SendAsync("PurchaseFlowProcessing", JsonSerializer.Serialize(new { userId = order.UserId, orderId = order.Id, orderNumber = order.Id.ToString(), phase = "processing" }));
            await group.SendAsync("PurchaseFlowCompleted", JsonSerializer.Serialize(new { userId = order.UserId, orderId = order.Id, fulfillmentComplete = true, programIds = shopIds }));
            await group.SendAsync("PurchaseCompleted", JsonSerializer.Serialize(new { programIds = shopIds }));
            return Results.Json(true);
        });
        app.MapPost("test/devices/{serial}/test", async (string serial) =>
        {
            int userId;
            lock (state.Lock)
            {
                if (state.DeviceBySerial(serial) is not { } device) return notFound;
                userId = device.UserId;
            }
            await hub.Clients.Group($"user-{userId}").SendAsync("Test", serial);
            return empty;
        });
        return app;
    }
}

internal sealed class VitalHub : Hub
{
    public Task RegisterUser(int userId) => Groups.AddToGroupAsync(Context.ConnectionId, $"user-{userId}");
}
