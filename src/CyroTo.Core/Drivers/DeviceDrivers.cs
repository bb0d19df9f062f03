/*
 * Defines a catalog of device profiles that point to downloadable Windows driver packages, and
 * checks it before use. A catalog is read with the snake_case Json options. Validate then checks
 * the header timestamps, entry counts and uniqueness, each package through ValidatePackage, and
 * each profile's package references. ForDevice maps a device kind to that profile's packages that
 * match the platform from DriverPlatform.Current.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace CyroTo.Core.Drivers;

public sealed record DriverPlatform(string Os, string Architecture)
{
    /// <summary>
    /// Any OS other than Windows or macOS counts as linux; the architecture is the lowercased enum
    /// name, so X64 becomes x64, the form ValidatePackage accepts.
    /// </summary>
    public static DriverPlatform Current => new(
        OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux",
        RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant());
}

public sealed class DeviceDriverProfile
{
    public string Kind { get; set; } = "";
    public string WindowsAdvice { get; set; } = "native";
    public string OtherAdvice { get; set; } = "native";
    public string DocumentationUrl { get; set; } = "";
    public string[] PackageIds { get; set; } = [];
}

public sealed class DeviceDriverPackage
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
    public string DocumentationUrl { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Platform { get; set; } = "windows";
    public string[] Architectures { get; set; } = [];
    public long Size { get; set; }
    public string Format { get; set; } = "exe";
    public string InstallMode { get; set; } = "exe";
    public string InstallerPath { get; set; } = "";
    public bool Supports(DriverPlatform platform) =>
        Platform == platform.Os && Architectures.Contains(platform.Architecture);
    public override string ToString() => $"{Name} {Version}".Trim();
}

public sealed class DeviceDriverCatalog
{
    public const string SignatureType = "cbd";
    public const string Issuer = "cyroto-device-drivers";
    /// <summary>
    /// Names are matched case-sensitively in snake_case, so documentation_url fills
    /// DocumentationUrl, but a key written DocumentationUrl is ignored.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = false,
    };
    public int Schema { get; set; }
    public string Iss { get; set; } = "";
    public long Iat { get; set; }
    public long Exp { get; set; }
    public DeviceDriverProfile[] Devices { get; set; } = [];
    public DeviceDriverPackage[] Packages { get; set; } = [];

    public DeviceDriverProfile? ForDevice(string kind) => Devices.FirstOrDefault(d => d.Kind == kind);
    /// <summary>
    /// Yields an empty array when no profile has this kind; matches come back in catalog order, not
    /// PackageIds order.
    /// </summary>
    public IReadOnlyList<DeviceDriverPackage> ForDevice(string kind, DriverPlatform platform)
    {
        var profile = ForDevice(kind);
        return Packages.Where(p => profile != null && profile.PackageIds.Contains(p.Id) && p.Supports(platform)).ToArray();
    }

    public void Validate(DateTimeOffset now)
    {
        var epoch = now.ToUnixTimeSeconds();
        // Timestamps are Unix seconds: Iat must be at most seven days old and at most 300 seconds
        // ahead, Exp must be in the future, and Exp minus Iat may not exceed 604800; for example,
        // Iat 1000000 with Exp 1700000 fails.
        if (Schema != 1 || Iss != Issuer || Iat < epoch - 604800 || Iat > epoch + 300 || Exp < epoch || Exp <= Iat || Exp - Iat > 604800)
            throw new InvalidDataException("Invalid or expired driver catalog");
        // Unique kinds and ids mean each lookup in ForDevice finds at most one entry.
        if (Devices == null || Packages == null || Devices.Length > 100 || Packages.Length > 100 || Devices.Any(d => d == null) || Packages.Any(p => p == null)
            || Devices.Select(d => d.Kind).Distinct().Count() != Devices.Length || Packages.Select(p => p.Id).Distinct().Count() != Packages.Length)
            throw new InvalidDataException("Invalid driver catalog entries");
        // Packages are checked first, so each profile's PackageIds can then be required to name
        // existing packages.
        foreach (var p in Packages) ValidatePackage(p);
        foreach (var d in Devices)
            if (!SafeId(d.Kind) || !Https(d.DocumentationUrl) || d.PackageIds == null || d.PackageIds.Any(id => !Packages.Any(p => p.Id == id)))
                throw new InvalidDataException("Invalid driver profile");
    }

    internal static void ValidatePackage(DeviceDriverPackage package)
    {
        // Size must be between 1 byte and 128 MiB and the hash must be 64 hex characters; an exe
        // package must install as exe with an empty InstallerPath.
        if (!SafeId(package.Id) || string.IsNullOrWhiteSpace(package.Name) || package.Name.Length > 120 || !Https(package.Url) || !Https(package.DocumentationUrl)
            || package.Size is < 1 or > 134_217_728 || string.IsNullOrWhiteSpace(package.Sha256) || package.Sha256.Length != 64 || !package.Sha256.All(Uri.IsHexDigit)
            || package.Platform != "windows" || package.Architectures == null || package.Architectures.Length == 0 || package.Architectures.Any(a => a is not "x64" and not "x86" and not "arm64")
            || package.Format is not "exe" and not "zip" and not "cab" || package.InstallMode is not "exe" and not "inf" || (package.Format == "exe" && (package.InstallMode != "exe" || package.InstallerPath != "")))
            throw new InvalidDataException("Invalid driver package");
        if (package.Format != "exe")
        {
            var path = (package.InstallerPath ?? "").Replace('\\', '/');
            if (package.InstallMode == "inf" && path.EndsWith("*.inf", StringComparison.Ordinal)) path = path[..^5] + "driver.inf";
            if (!SafeRelativePath(path) || !path.EndsWith(package.InstallMode == "exe" ? ".exe" : ".inf", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Invalid installer path");
        }
    }

    internal static bool SafeRelativePath(string path)
    {
        if (path.Length is 0 or >= 200 || path.StartsWith('/') || path.StartsWith('\\')) return false;
        // Rejects paths such as a/../b, C:/x or dir./f; every segment must be non-empty and free
        // of reserved characters.
        return path.Replace('\\', '/').Split('/').All(p => p.Length > 0 && p != "." && p != ".." && p.IndexOfAny([':', '"', '*', '?', '<', '>', '|', '\0']) < 0 && !p.EndsWith('.') && !p.EndsWith(' '));
    }
    private static bool SafeId(string id) => id != null && Regex.IsMatch(id, "^[a-z0-9][a-z0-9-]{0,63}$");
    /// <summary>
    /// An explicit other port, such as :8443, fails.
    /// </summary>
    internal static bool Https(string value) => Uri.TryCreate(value, UriKind.Absolute, out var u) && u.Scheme == "https"
        && u.UserInfo.Length == 0 && u.Port == 443;
}
