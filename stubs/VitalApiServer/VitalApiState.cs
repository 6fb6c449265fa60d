// Stand-in for the Vital API server and the WooCommerce shop, for tests and local runs:
// the in-memory state (seeded from seed.json) behind the routes, guarded by one lock.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ICSharpCode.SharpZipLib.Zip;

namespace VitalApiServer;

internal sealed class User
{
    public int Id { get; set; }
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
}

internal sealed class Device
{
    public int Id { get; set; }
    public string SerialNumber { get; set; } = "";
    public int UserId { get; set; }
    public string? Status { get; set; }
    public string? ProgramPackageIds { get; set; }
    public string? ProgramId { get; set; }
}

internal sealed class VitalProgram
{
    public int Id { get; set; }
    public int ProgramId { get; set; }
    public int VersionId { get; set; }
    public double Price { get; set; }
    public int TotalSecond { get; set; }
    public string MainCategoryId { get; set; } = "";
    public string CategoryId { get; set; } = "";
    public string SubCategoryId { get; set; } = "";
    public string HashString { get; set; } = "";
    public string DescId { get; set; } = "";
    public Dictionary<string, string> Names { get; set; } = new();
    public Dictionary<string, string> MainCategoryNames { get; set; } = new();
    public Dictionary<string, string> CategoryNames { get; set; } = new();
    public Dictionary<string, string> SubCategoryNames { get; set; } = new();
}

internal sealed class Order
{
    public long Id { get; set; }
    public int UserId { get; set; }
    public int DeviceId { get; set; }
    public List<int> ProgramIds { get; set; } = new();
    public bool Paid { get; set; }
}

internal sealed class Package
{
    public int Id { get; set; }
    public int DeviceId { get; set; }
    public string PackageName { get; set; } = "";
    public List<int> ProgramIds { get; set; } = new();
}

internal sealed class Seed
{
    public List<User> Users { get; set; } = new();
    public List<Device> Devices { get; set; } = new();
    public List<VitalProgram> Programs { get; set; } = new();
    public List<Order> Orders { get; set; } = new();
    public List<Package> Packages { get; set; } = new();
}

internal sealed class VitalApiState
{
    public readonly object Lock = new();
    public readonly List<User> Users;
    public readonly List<Device> Devices;
    public readonly List<VitalProgram> Programs;
    public readonly List<Order> Orders;
    public readonly List<Package> Packages;
    private readonly Dictionary<string, List<DateTime>> _failures = new(StringComparer.OrdinalIgnoreCase);

    public VitalApiState(Seed seed)
    {
        (Users, Devices, Programs, Orders, Packages) = (seed.Users, seed.Devices, seed.Programs, seed.Orders, seed.Packages);
        foreach (var d in Devices) { d.ProgramPackageIds = null; Sync(d); }
    }

    public static VitalApiState Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "seed.json");
        if (!File.Exists(path)) path = Path.Combine(Path.GetDirectoryName(typeof(VitalApiState).Assembly.Location)!, "seed.json");
        return new VitalApiState(JsonSerializer.Deserialize<Seed>(File.ReadAllText(path), JsonSerializerOptions.Web)!);
    }

    public static string ListJson(IEnumerable<int> ids) => "[" + string.Join(",", ids) + "]";

    // Keeps ProgramId (DB ids from paid orders) and ProgramPackageIds in step; "[]" stays once the device had packages.
    public void Sync(Device d)
    {
        var bought = Orders.Where(o => o.Paid && o.DeviceId == d.Id).OrderBy(o => o.Id).SelectMany(o => o.ProgramIds).Distinct().ToList();
        d.ProgramId = bought.Count > 0 ? ListJson(bought) : null;
        var packs = Packages.Where(p => p.DeviceId == d.Id).Select(p => p.Id).ToList();
        d.ProgramPackageIds = packs.Count > 0 || d.ProgramPackageIds != null ? ListJson(packs) : null;
    }

    public Device? DeviceById(int id) => Devices.FirstOrDefault(d => d.Id == id);
    public Device? DeviceBySerial(string serial) => Devices.FirstOrDefault(d => d.SerialNumber == serial);
    public VitalProgram? ProgramByDbId(int id) => Programs.FirstOrDefault(p => p.Id == id);

    // Returns (userId, retryAfterSeconds); retryAfter > 0 means the account is locked.
    public (int UserId, int RetryAfter) Login(string userName, string password, DateTime now)
    {
        if (!_failures.TryGetValue(userName, out var fails)) _failures[userName] = fails = new();
        fails.RemoveAll(t => now - t >= TimeSpan.FromMinutes(1));
        if (fails.Count >= 3)
            return (0, Math.Max(1, (int)Math.Ceiling((fails.Min().AddMinutes(1) - now).TotalSeconds)));
        var user = Users.FirstOrDefault(u => string.Equals(u.Email, userName, StringComparison.OrdinalIgnoreCase));
        if (user != null && user.Password == password) return (user.Id, 0);
        fails.Add(now);
        return (0, 0);
    }

    public static string Text(Dictionary<string, string> texts, string? lang)
    {
        lang = (lang ?? "en").Trim().ToLowerInvariant();
        foreach (var key in new[] { lang, lang.Split('-', '_')[0], "en" })
            foreach (var (k, v) in texts)
                if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase)) return v;
        return texts.Values.FirstOrDefault() ?? "";
    }

    public static byte[] RegistrationFile(Device d)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"vital:{d.Id}:{d.SerialNumber}"));
        return hash.Concat(SHA256.HashData(hash).Take(16)).ToArray();
    }

    // ZipCrypto-encrypted ZIP (password = owning device's serial) with 000/<shopId>.vbp, texts/<shopId>.txt, 000/playlist.txt.
    public static byte[] PackageFile(string serial, IReadOnlyList<VitalProgram> programs)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipOutputStream(ms) { IsStreamOwner = false, Password = serial })
        {
            void Add(string name, byte[] data)
            {
                zip.PutNextEntry(new ZipEntry(name) { DateTime = new DateTime(2024, 1, 1) });
                zip.Write(data, 0, data.Length);
                zip.CloseEntry();
            }
            foreach (var p in programs)
            {
                var vbp = new MemoryStream();
                using (var w = new BinaryWriter(vbp, Encoding.UTF8, true))
                {
                    w.Write(Encoding.ASCII.GetBytes("VBP1"));
                    w.Write(p.Id); w.Write(p.ProgramId); w.Write(p.VersionId); w.Write(p.TotalSecond);
                    w.Write(Encoding.UTF8.GetBytes(p.HashString));
                }
                Add($"000/{p.ProgramId}.vbp", vbp.ToArray());
                Add($"texts/{p.ProgramId}.txt", Encoding.UTF8.GetBytes(Text(p.Names, "en")));
            }
            Add("000/playlist.txt", Encoding.UTF8.GetBytes(string.Join("\n", programs.Select(p => $"{p.ProgramId}.vbp")) + "\n"));
            zip.Finish();
        }
        return ms.ToArray();
    }
}
