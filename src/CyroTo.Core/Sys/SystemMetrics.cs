using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CyroTo.Core.Sys;

/// <summary>
/// Hardware / OS / runtime snapshot for telemetry.
/// <para>
/// Every individual probe that fails (registry access denied, a sysfs node that does not exist)
/// is swallowed and simply omitted. <see cref="Collect"/> can never throw, and an incomplete map
/// is the expected, normal outcome on locked-down machines.
/// </para>
/// </summary>
public static class SystemMetrics
{
    /// <summary>
    /// Schema version of the metric keys below, stored under <c>v</c>.
    /// </summary>
    public const int Version = 1;

    const string NtKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
    const string CentralProcessorKey = @"HARDWARE\DESCRIPTION\System\CentralProcessor\0";
    const string BiosKey = @"HARDWARE\DESCRIPTION\System\BIOS";

    /// <summary>Substrings (lower-cased match) that identify a hypervisor / emulator.</summary>
    static readonly string[] VirtualHints =
    [
        "vmware", "virtualbox", "innotek", "qemu", "kvm", "xen", "bochs",
        "parallels", "microsoft corporation", "virtual machine", "hyper-v",
        "google compute", "amazon ec2",
    ];

    /// <summary>Collects the metric set. Never throws; omits whatever it cannot read.</summary>
    public static Dictionary<string, object> Collect(string driverVersion)
    {
        // Chassis, board and BIOS are read before the map is built because IsVirtual needs them
        // even when Put later drops an empty group.
        var chassis = Chassis();
        var board = Board();
        var bios = Bios();
        var meta = new Dictionary<string, object> { ["v"] = Version };

        Put(meta, "os", Os());
        Put(meta, "runtime", Dict(("dotnet", Try(() => RuntimeInformation.FrameworkDescription))));
        Put(meta, "cpu", Cpu());
        Put(meta, "ram_mb", RamMb());
        Put(meta, "disks", Disks());
        Put(meta, "chassis", chassis);
        Put(meta, "board", board);
        Put(meta, "bios", bios);
        // Set directly, not through Put, so "virtual" is always present. It is false when none of
        // the three groups yielded a string.
        meta["virtual"] = IsVirtual(chassis, board, bios);
        Put(meta, "uptime_s", Try(() => Environment.TickCount64 / 1000));
        Put(meta, "locale", Try(() => CultureInfo.CurrentCulture.Name));
        Put(meta, "tz", Try(() => TimeZoneInfo.Local.Id));
        meta["app"] = Dict(
            ("driver_version", driverVersion));
        return meta;
    }

    /// <summary>
    /// Stable 16-hex fingerprint of <paramref name="meta"/>. Excludes the volatile
    /// <c>uptime_s</c> and the schema version <c>v</c>, so the value changes when the machine's
    /// description changes.
    /// </summary>
    public static string Fingerprint(IReadOnlyDictionary<string, object> meta)
    {
        // Keys are sorted ordinally so the serialized JSON, and with it the hash, does not depend
        // on insertion order. Nested groups keep the fixed field order of their Dict calls.
        var stable = meta.Where(kv => kv.Key is not "uptime_s" and not "v")
                         .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                         .ToDictionary(kv => kv.Key, kv => kv.Value);
        var json = JsonSerializer.Serialize(stable);
        // 16 hex characters are the first 8 bytes of the SHA-256 digest.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).Substring(0, 16);
    }

    // ---- metric groups ----------------------------------------------------

    static Dictionary<string, object> Os()
    {
        var d = Dict(
            ("platform", OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : OperatingSystem.IsLinux() ? "linux" : "other"),
            ("arch", Try(() => RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant())),
            ("version", Try(() => Environment.OSVersion.Version.ToString())));

        if (OperatingSystem.IsWindows())
        {
            Put(d, "name", RegString(NtKey, "ProductName"));
            Put(d, "build", RegString(NtKey, "CurrentBuildNumber"));
            Put(d, "release", RegString(NtKey, "DisplayVersion"));
            Put(d, "edition", RegString(NtKey, "EditionID"));
        }
        else if (OperatingSystem.IsLinux())
        {
            Put(d, "name", OsRelease("PRETTY_NAME"));
        }
        else
        {
            Put(d, "name", Try(() => RuntimeInformation.OSDescription));
        }
        return d;
    }

    static Dictionary<string, object> Cpu()
    {
        string? model = null, vendor = null;
        if (OperatingSystem.IsWindows())
        {
            model = RegString(CentralProcessorKey, "ProcessorNameString");
            vendor = RegString(CentralProcessorKey, "VendorIdentifier");
        }
        else if (OperatingSystem.IsLinux())
        {
            // "Model" is used only when no "model name" line is present.
            model = ProcField("model name") ?? ProcField("Model");
            vendor = ProcField("vendor_id");
        }
        return Dict(
            ("model", model?.Trim()),
            ("vendor", vendor?.Trim()),
            ("cores", Try(() => Environment.ProcessorCount)),
            ("arch", Try(() => RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant())));
    }


    static Dictionary<string, object>? Board()
    {
        if (OperatingSystem.IsWindows())
            return Dict(("manufacturer", RegBios("BaseBoardManufacturer")),
                        ("product", RegBios("BaseBoardProduct")),
                        ("version", RegBios("BaseBoardVersion")));
        // Every non-Windows platform reads these sysfs files. Where they do not exist, the
        // dictionary is empty and Put drops it.
        return Dict(("manufacturer", ReadFileTrim("/sys/class/dmi/id/board_vendor")),
                    ("product", ReadFileTrim("/sys/class/dmi/id/board_name")),
                    ("version", ReadFileTrim("/sys/class/dmi/id/board_version")));
    }

    static Dictionary<string, object>? Bios()
    {
        if (OperatingSystem.IsWindows())
            return Dict(("vendor", RegBios("BIOSVendor")),
                        ("version", RegBios("BIOSVersion")),
                        ("date", RegBios("BIOSReleaseDate")));
        return Dict(("vendor", ReadFileTrim("/sys/class/dmi/id/bios_vendor")),
                    ("version", ReadFileTrim("/sys/class/dmi/id/bios_version")),
                    ("date", ReadFileTrim("/sys/class/dmi/id/bios_date")));
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    static string? RegBios(string name) => RegString(BiosKey, name);

    /// <summary>
    /// Try boxes the result as object, so "as long?" turns it back into a number or null. Example:
    /// 17179869184 bytes gives 16384 MB. A non-positive total is omitted.
    /// </summary>
    static long? RamMb() => Try(() =>
    {
        var total = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        return total > 0 ? (long?)(total / 1024 / 1024) : null;
    }) as long?;

    static Dictionary<string, object>? Disks() => Try(() =>
    {
        var drives = DriveInfo.GetDrives();
        int count = 0;
        int fixedCount = 0;
        long totalBytes = 0;
        foreach (var d in drives)
        {
            // IsReady throws for some removable/media types on Linux; guard per drive.
            try
            {
                // IsReady is read before count++ so a drive whose probe throws is not counted at
                // all. A drive that is merely not ready is counted but adds nothing to fixed or
                // total_gb.
                var ready = d.IsReady;
                count++;
                if (!ready) continue;
                if (d.DriveType == DriveType.Fixed) { fixedCount++; totalBytes += d.TotalSize; }
            }
            catch { /* skip unreadable volume */ }
        }
        return Dict(
            ("count", count),
            ("fixed", fixedCount),
            ("total_gb", totalBytes > 0 ? (long?)(totalBytes / (1024L * 1024 * 1024)) : null));
    }) as Dictionary<string, object>;

    static Dictionary<string, object>? Chassis()
    {
        string? manufacturer = null, product = null;
        if (OperatingSystem.IsWindows())
        {
            manufacturer = RegString(BiosKey, "SystemManufacturer");
            product = RegString(BiosKey, "SystemProductName");
        }
        else if (OperatingSystem.IsLinux())
        {
            manufacturer = ReadFileTrim("/sys/class/dmi/id/sys_vendor");
            product = ReadFileTrim("/sys/class/dmi/id/product_name");
        }
        // Null when neither value was read. On platforms other than Windows and Linux, nothing is
        // probed, so the result is always null.
        if (manufacturer is null && product is null) return null;
        return Dict(("manufacturer", manufacturer?.Trim()), ("product", product?.Trim()));
    }

    static bool IsVirtual(params Dictionary<string, object>?[] groups)
    {
        // Only string values are searched. The text is lower-cased so the lower-case hints can
        // match with an ordinal comparison.
        var hay = string.Join(' ', groups.Where(g => g is not null).SelectMany(g => g!.Values).OfType<string>()).ToLowerInvariant();
        return VirtualHints.Any(h => hay.Contains(h, StringComparison.Ordinal));
    }

    // ---- registry / sysfs primitives (all swallow) ------------------------

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    static string? RegString(string subKey, string name)
    {
        try
        {
            // The 64-bit view is opened explicitly so a 32-bit process does not read the
            // redirected 32-bit view of HKLM.
            using var root = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            using var key = root.OpenSubKey(subKey);
            var value = key?.GetValue(name)?.ToString();
            // Empty strings become null so Dict and Put omit the entry instead of storing "".
            return string.IsNullOrEmpty(value) ? null : value;
        }
        catch { return null; }
    }

    static string? ReadFileTrim(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var text = File.ReadAllText(path).Trim();
            return text.Length > 0 ? text : null;
        }
        catch { return null; }
    }

    /// <summary>First <c>KEY="value"</c> from <c>/etc/os-release</c>, quotes stripped.</summary>
    static string? OsRelease(string key)
    {
        try
        {
            foreach (var line in File.ReadLines("/etc/os-release"))
            {
                var eq = line.IndexOf('=');
                // eq <= 0 skips lines without '=' and lines starting with it. The key must match
                // exactly and case-sensitively.
                if (eq <= 0 || line[..eq] != key) continue;
                // Only surrounding double quotes are stripped. NAME="A B" yields A B, while single
                // quotes stay.
                return line[(eq + 1)..].Trim().Trim('"');
            }
        }
        catch { /* unreadable */ }
        return null;
    }

    /// <summary>First <c>cpuinfo</c> line whose key (the part before the first ':') equals
    /// <paramref name="key"/>, value trimmed.</summary>
    static string? ProcField(string key)
    {
        try
        {
            foreach (var line in File.ReadLines("/proc/cpuinfo"))
            {
                var colon = line.IndexOf(':');
                // The key is trimmed because cpuinfo pads keys with whitespace before the colon.
                if (colon <= 0 || line[..colon].Trim() != key) continue;
                return line[(colon + 1)..].Trim();
            }
        }
        catch { /* unreadable */ }
        return null;
    }

    // ---- tiny helpers -----------------------------------------------------

    /// <summary>Builds a dictionary that OMITS every <c>null</c> entry – absent values stay
    /// absent rather than serializing as <c>null</c>.</summary>
    static Dictionary<string, object> Dict(params (string Key, object? Value)[] fields)
    {
        var d = new Dictionary<string, object>(StringComparer.Ordinal);
        // Null values are skipped. A repeated key keeps the later non-null value.
        foreach (var (k, v) in fields)
            if (v is not null) d[k] = v;
        return d;
    }

    /// <summary>Adds <paramref name="value"/> only when non-null; an empty nested dictionary is
    /// dropped too so a fully-swallowed group leaves no empty shell behind.</summary>
    static void Put(Dictionary<string, object> m, string key, object? value)
    {
        // This check runs first so an empty group is dropped rather than stored as {}.
        if (value is Dictionary<string, object> sub && sub.Count == 0) return;
        if (value is not null) m[key] = value;
    }

    /// <summary>The one swallow point: runs a probe and returns <c>null</c> on ANY exception,
    /// so <see cref="Collect"/> can omit the entry instead of failing. Never propagates.</summary>
    static object? Try(Func<object?> probe)
    {
        try { return probe(); }
        catch { return null; }
    }
}
