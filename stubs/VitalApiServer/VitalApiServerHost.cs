// Stand-in for the Vital API server and the WooCommerce shop, for tests and local runs:
// REST routes, the SignalR hub at /signalr, the shop pages and the test-only pay/notify routes.
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using VitalApiServer;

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
        var s = app.Services.GetRequiredService<VitalApiState>();
        var hub = app.Services.GetRequiredService<IHubContext<VitalHub>>();
        var empty = Results.Ok();
        var nf = Results.NotFound();

        app.MapHub<VitalHub>("/signalr");

        // User
        app.MapPost("api/User/loginuser", (HttpContext ctx, string? userName, string? password) =>
        {
            (int id, int retry) r;
            lock (s.Lock) r = s.Login(userName ?? "", password ?? "", DateTime.UtcNow);
            if (r.retry == 0) return Results.Json(r.id);
            ctx.Response.Headers.RetryAfter = r.retry.ToString();
            return Results.StatusCode(429);
        });
        app.MapGet("api/User/getuserdevices", (int userId) => { lock (s.Lock) return s.Devices.Where(d => d.UserId == userId).ToList(); });

        // Device
        app.MapGet("api/Device", () => { lock (s.Lock) return s.Devices.ToList(); });
        app.MapGet("api/Device/{id:int}", (int id) => { lock (s.Lock) return s.DeviceById(id) is { } d ? Results.Json(d) : nf; });
        app.MapGet("api/Device/serial/{serialNumber}", (string serialNumber) => { lock (s.Lock) return s.DeviceBySerial(serialNumber) is { } d ? Results.Json(d) : nf; });
        app.MapPost("api/Device/register", (string deviceSerialNumber) =>
        {
            lock (s.Lock)
            {
                if (s.DeviceBySerial(deviceSerialNumber) is { } d) return d;
                d = new Device { Id = s.Devices.Select(x => x.Id).DefaultIfEmpty().Max() + 1, SerialNumber = deviceSerialNumber };
                s.Devices.Add(d);
                return d;
            }
        });
        app.MapGet("api/Device/getregistrationfile", (int deviceid) => { lock (s.Lock) return s.DeviceById(deviceid) is { } d ? Results.Json(VitalApiState.RegistrationFile(d)) : nf; });
        app.MapPost("api/Device/addusertodevice", (int userId, int deviceId) =>
        {
            lock (s.Lock)
            {
                if (s.DeviceById(deviceId) is not { } d || (userId != 0 && s.Users.All(u => u.Id != userId))) return nf;
                d.UserId = userId;
                return Results.Json(true);
            }
        });
        app.MapPost("api/Device/makeuptodatedevice", (int deviceId, string? packageName) =>
        {
            lock (s.Lock)
            {
                if (s.DeviceById(deviceId) is not { } d) return nf;
                if (!string.IsNullOrEmpty(packageName)) d.Status = packageName;
                return Results.Json(true);
            }
        });

        // Program
        app.MapGet("api/Program/programs", () => { lock (s.Lock) return s.Programs.Select(p => new { p.Id, Name = VitalApiState.Text(p.Names, "en") }).ToList(); });
        app.MapGet("api/Program/localizedprograms", (string? lang) =>
        {
            lock (s.Lock)
                return s.Programs.Select(p => new
                {
                    p.Id, p.ProgramId, p.VersionId, p.Price, p.MainCategoryId, p.CategoryId, p.SubCategoryId, p.HashString, p.DescId, p.TotalSecond,
                    MainCategoryName = VitalApiState.Text(p.MainCategoryNames, lang), CategoryName = VitalApiState.Text(p.CategoryNames, lang),
                    SubCategoryName = VitalApiState.Text(p.SubCategoryNames, lang), ProductName = VitalApiState.Text(p.Names, lang),
                }).ToList();
        });
        app.MapGet("api/Program/purchased", (HttpRequest req, int userId) =>
        {
            lock (s.Lock)
            {
                var orders = s.Orders.Where(o => o.UserId == userId).OrderBy(o => o.Id).ToList();
                return orders.SelectMany(o => o.ProgramIds).Distinct().Select(s.ProgramByDbId).OfType<VitalProgram>().Select(p => new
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
            lock (s.Lock) return s.DeviceById(deviceId) is null ? nf : Results.Json(s.Packages.Where(p => p.DeviceId == deviceId).Select(Pack).ToList());
        });
        app.MapPost("api/ProgramPackage/programpackagecreate", async (HttpRequest req, int deviceId, string? packageName, bool? isAdviceByDoctor) =>
        {
            var ids = await ReadIds(req);
            lock (s.Lock)
            {
                if (s.DeviceById(deviceId) is not { } d) return nf;
                var id = Math.Max(100, s.Packages.Select(p => p.Id).DefaultIfEmpty().Max()) + 1;
                s.Packages.Add(new Package { Id = id, DeviceId = deviceId, PackageName = packageName ?? "", ProgramIds = ids });
                s.Sync(d);
                return empty;
            }
        });
        app.MapPost("api/ProgramPackage/programpackageupdate", async (HttpRequest req, int deviceId, string? packageName, int packageId) =>
        {
            var ids = await ReadIds(req);
            lock (s.Lock)
            {
                if (s.DeviceById(deviceId) is not { } d || s.Packages.FirstOrDefault(p => p.Id == packageId && p.DeviceId == deviceId) is not { } pk) return nf;
                if (!string.IsNullOrEmpty(packageName)) pk.PackageName = packageName;
                pk.ProgramIds = ids;
                s.Sync(d);
                return empty;
            }
        });
        app.MapPost("api/ProgramPackage/programpackagedelete", (int deviceId, int packageId) =>
        {
            lock (s.Lock)
            {
                if (s.DeviceById(deviceId) is not { } d || s.Packages.RemoveAll(p => p.Id == packageId && p.DeviceId == deviceId) == 0) return nf;
                s.Sync(d);
                return empty;
            }
        });
        app.MapGet("api/ProgramPackage/programpackagedevicefile", (int programPackageId) =>
        {
            lock (s.Lock)
            {
                if (s.Packages.FirstOrDefault(p => p.Id == programPackageId) is not { } pk || s.DeviceById(pk.DeviceId) is not { } d) return nf;
                var programs = pk.ProgramIds.Select(s.ProgramByDbId).OfType<VitalProgram>().ToList();
                return programs.Count == 0 ? Results.NoContent() : Results.File(VitalApiState.PackageFile(d.SerialNumber, programs), "application/zip", $"package-{pk.Id}.zip");
            }
        });

        app.Map("api/{**rest}", () => nf);

        // Shop (never takes money)
        static IResult Page(string text, int status = 200) =>
            Results.Content($"<!DOCTYPE html><html><body><p>{System.Net.WebUtility.HtmlEncode(text)}</p></body></html>", "text/html; charset=utf-8", null, status);
        app.MapGet("cart", (HttpContext ctx) =>
        {
            var serial = ctx.Request.Query["DeviceSerial"].ToString();
            var wanted = ctx.Request.Query["add-to-cart"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            Order order;
            lock (s.Lock)
            {
                if (s.DeviceBySerial(serial) is not { UserId: > 0 } d) return Page("Cart: unknown device or device has no owner", 404);
                var ids = wanted.Select(w => s.Programs.FirstOrDefault(p => p.ProgramId.ToString() == w)?.Id).OfType<int>().Distinct().ToList();
                if (ids.Count == 0) return Page("Cart: no known products", 404);
                order = new Order { Id = s.Orders.Select(o => o.Id).DefaultIfEmpty().Max() + 1, UserId = d.UserId, DeviceId = d.Id, ProgramIds = ids };
                s.Orders.Add(order);
            }
            ctx.Response.Headers["X-Order-Id"] = order.Id.ToString();
            return Page($"Cart: order {order.Id}, programs [{string.Join(",", order.ProgramIds)}], unpaid");
        });
        app.MapGet("my-account", () => Page("My account (stand-in shop)"));

        // Test-only
        app.MapPost("test/orders/{id:long}/pay", async (long id) =>
        {
            Order? o;
            List<string> shopIds;
            lock (s.Lock)
            {
                o = s.Orders.FirstOrDefault(x => x.Id == id);
                if (o == null) return nf;
                o.Paid = true;
                if (s.DeviceById(o.DeviceId) is { } d) s.Sync(d);
                shopIds = o.ProgramIds.Select(s.ProgramByDbId).OfType<VitalProgram>().Select(p => p.ProgramId.ToString()).ToList();
            }
            var group = hub.Clients.Group($"user-{o.UserId}");
            await group.SendAsync("PurchaseFlowProcessing", JsonSerializer.Serialize(new { userId = o.UserId, orderId = o.Id, orderNumber = o.Id.ToString(), phase = "processing" }));
            await group.SendAsync("PurchaseFlowCompleted", JsonSerializer.Serialize(new { userId = o.UserId, orderId = o.Id, fulfillmentComplete = true, programIds = shopIds }));
            await group.SendAsync("PurchaseCompleted", JsonSerializer.Serialize(new { programIds = shopIds }));
            return Results.Json(true);
        });
        app.MapPost("test/devices/{serial}/test", async (string serial) =>
        {
            int userId;
            lock (s.Lock)
            {
                if (s.DeviceBySerial(serial) is not { } d) return nf;
                userId = d.UserId;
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
