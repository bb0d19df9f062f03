/*
 * Fetches a signed driver catalog, downloads and verifies driver packages, and turns them into
 * Windows install commands. GetCatalogAsync updates the trust keyring before it verifies the
 * catalog's JWS signature, then validates the catalog against the current time. DownloadAsync
 * caches each package under its id and hash, and checks size, SHA-256 and file signature before
 * the file reaches its final name. PrepareInstallAsync checks the cached file again, stages
 * archive contents, and picks either the packaged executable or pnputil; InstallAsync hands that
 * plan to the launcher. Every HTTP read rejects a final non-HTTPS address and is capped in size.
 */
namespace CyroTo.Core.Drivers;

using CyroTo.Core.Licensing;
using CyroTo.Core.Update;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Pairs a catalog package with the full path of its verified cached file, which
/// PrepareInstallAsync checks again before use.
/// </summary>
public sealed record DownloadedDriver(DeviceDriverPackage Package, string Path);
/// <summary>
/// A process to launch: executable, argument list, working directory, and whether it runs elevated
/// through the shell.
/// </summary>
public sealed record DriverInstallPlan(string FileName, IReadOnlyList<string> Arguments, string WorkingDirectory, bool Elevate);

public sealed class DriverInstallerLauncher : IDriverInstallerLauncher {
    /// <summary>
    /// Windows only. An elevated plan needs ShellExecute with the "runas" verb so the system asks
    /// for elevation; an unelevated plan runs directly with no window. Arguments go through
    /// ArgumentList, so each one is quoted separately. Cancellation stops the wait but does not
    /// stop the process.
    /// </summary>
    public async Task<int> RunAsync(DriverInstallPlan plan, CancellationToken ct) {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(); ct.ThrowIfCancellationRequested();
        var info = new ProcessStartInfo(plan.FileName) { UseShellExecute = plan.Elevate, Verb = plan.Elevate ? "runas" : "", CreateNoWindow = !plan.Elevate, WorkingDirectory = plan.WorkingDirectory };
        foreach (var argument in plan.Arguments) info.ArgumentList.Add(argument);
        using var process = Process.Start(info) ?? throw new IOException("Installer did not start");
        await process.WaitForExitAsync(ct); return process.ExitCode;
    }
}

public sealed class DeviceDriverService {
    public const string CatalogUrl = "https://api.cyroto.example/v1/device-drivers";
    private readonly HttpClient _http; private readonly LicenseTrust _trust; private readonly string _cacheRoot; private readonly IDriverInstallerLauncher _launcher; private readonly TimeProvider _clock; private readonly DriverPlatform _platform;
    /// <summary>
    /// Every dependency can be injected for tests; the defaults are a client with a three-minute
    /// timeout, the embedded trust anchor, and a cache under the user's local application data.
    /// Construction fails if no trust anchor can be loaded.
    /// </summary>
    public DeviceDriverService(HttpClient? http = null, LicenseTrust? trust = null, string? cacheRoot = null, IDriverInstallerLauncher? launcher = null, TimeProvider? clock = null, DriverPlatform? platform = null) {
        _http = http ?? UpdatePublisher.CreateHttpClient(TimeSpan.FromMinutes(3));
        _trust = trust ?? LicenseTrustAnchors.TryLoadEmbedded() ?? throw new InvalidOperationException("Driver catalog trust anchor missing");
        _cacheRoot = Path.GetFullPath(cacheRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyroToDriver", "device-drivers"));
        _launcher = launcher ?? new DriverInstallerLauncher(); _clock = clock ?? TimeProvider.System; _platform = platform ?? DriverPlatform.Current;
    }
    public DriverPlatform Platform => _platform;
    public async Task<DeviceDriverCatalog> GetCatalogAsync(CancellationToken ct = default) {
        // The keyring is updated before the catalog is fetched, so a catalog signed with a newly
        // rotated key can still be verified.
        var keysText = Encoding.UTF8.GetString(await FetchBoundedAsync("https://api.cyroto.example/v1/keys", 65_536, ct));
        _trust.UpdateKeyring(keysText);
        var jws = Encoding.UTF8.GetString(await FetchBoundedAsync(CatalogUrl, 131_072, ct));
        var payload = Jws.Verify(jws, DeviceDriverCatalog.SignatureType, _trust.ResolveSig, 131_072);
        // The catalog is read only from the verified payload. A JSON null is rejected, and
        // Validate then checks it against the injected clock.
        var catalog = JsonSerializer.Deserialize<DeviceDriverCatalog>(payload.Payload, DeviceDriverCatalog.Json) ?? throw new InvalidDataException("Empty driver catalog");
        catalog.Validate(_clock.GetUtcNow()); return catalog;
    }
    private async Task<byte[]> FetchBoundedAsync(string url, int maximum, CancellationToken ct) {
        // Reading headers first lets the body be streamed and counted. Redirect targets are
        // checked after the status check.
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct); response.EnsureSuccessStatusCode(); EnsureHttpsResponse(response);
        await using var source = await response.Content.ReadAsStreamAsync(ct); await using var output = new MemoryStream(); var buffer = new byte[8192]; int n;
        // The cap is checked before each write. With a 65,536-byte limit, a body of 65,537 bytes
        // throws on the chunk that goes over, so oversized data is never held in full.
        while ((n = await source.ReadAsync(buffer, ct)) > 0) { if (output.Length + n > maximum) throw new InvalidDataException("Driver document too large"); output.Write(buffer, 0, n); }
        return output.ToArray();
    }
    public async Task<DownloadedDriver> DownloadAsync(DeviceDriverPackage package, IProgress<double>? progress = null, CancellationToken ct = default) {
        DeviceDriverCatalog.ValidatePackage(package); if (!package.Supports(_platform)) throw new PlatformNotSupportedException("Driver does not support this OS/architecture");
        // The folder name includes the lowercase hash, so packages with the same id but different
        // content never share a file.
        var folder = Path.Combine(_cacheRoot, package.Id, package.Sha256.ToLowerInvariant()); Directory.CreateDirectory(folder);
        // A cached file with the expected size and hash is reused without any network call, and
        // progress jumps straight to 100.
        var target = Path.Combine(folder, package.Id + "." + package.Format); if (File.Exists(target) && await MatchesAsync(target, package, ct)) { progress?.Report(100); return new DownloadedDriver(package, target); }
        // A unique temporary name combined with FileMode.CreateNew keeps concurrent downloads from
        // writing into the same file.
        var partial = target + ".partial-" + Guid.NewGuid().ToString("N");
        try {
            using var response = await _http.GetAsync(package.Url, HttpCompletionOption.ResponseHeadersRead, ct); response.EnsureSuccessStatusCode(); EnsureHttpsResponse(response);
            // A declared Content-Length is only a first check; the loop below still counts the
            // bytes it actually receives.
            if (response.Content.Headers.ContentLength is { } declared && declared != package.Size) throw new InvalidDataException("Driver package size mismatch");
            await using (var source = await response.Content.ReadAsStreamAsync(ct))
            await using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true)) {
                var buffer = new byte[81920]; long total = 0; int n;
                // Reading stops as soon as the count goes over the catalog size. Progress is a
                // percentage, e.g. 40,960 of 81,920 bytes reports 50.
                while ((n = await source.ReadAsync(buffer, ct)) > 0) { total += n; if (total > package.Size) throw new InvalidDataException("Driver package too large"); await output.WriteAsync(buffer.AsMemory(0, n), ct); progress?.Report(100.0 * total / package.Size); }
                if (total != package.Size) throw new InvalidDataException("Driver package incomplete");
            }
            // The hash and file signature are checked on the temporary file, so the final name
            // only ever holds a verified package. The finally block removes the temporary file on
            // any failure.
            if (!await MatchesAsync(partial, package, ct)) throw new InvalidDataException("Driver package SHA-256 mismatch");
            await ValidateFormatAsync(partial, package.Format, ct); File.Move(partial, target, true); return new DownloadedDriver(package, target);
        } finally { if (File.Exists(partial)) File.Delete(partial); }
    }
    public async Task<DriverInstallPlan> PrepareInstallAsync(DownloadedDriver download, CancellationToken ct = default) {
        var package = download.Package; DeviceDriverCatalog.ValidatePackage(package); if (!package.Supports(_platform)) throw new PlatformNotSupportedException();
        // The cached file is hashed again because it may have changed on disk since it was
        // downloaded.
        if (!await MatchesAsync(download.Path, package, ct)) throw new InvalidDataException("Downloaded driver changed");
        await ValidateFormatAsync(download.Path, package.Format, ct);
        // A plain exe package is itself the installer and runs elevated from its cache folder,
        // with no staging.
        if (package.Format == "exe") return new(Path.GetFullPath(download.Path), Array.Empty<string>(), Path.GetDirectoryName(download.Path)!, true);
        // Each preparation gets a fresh staging folder, so extractions never mix.
        var stage = Path.Combine(_cacheRoot, "install-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(stage);
        if (package.Format == "zip") await ExtractZipAsync(download.Path, stage, ct);
        else {
            // Any format other than zip is treated as a cabinet and unpacked with the system's
            // expand.exe, unelevated, through a new launcher. A nonzero exit code aborts.
            if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(); var expand = new DriverInstallPlan(Path.Combine(Environment.SystemDirectory, "expand.exe"), new[] { "-F:*", Path.GetFullPath(download.Path), stage }, stage, false);
            var status = await new DriverInstallerLauncher().RunAsync(expand, ct); if (status != 0) throw new IOException($"CAB extraction failed ({status})");
        }
        // InstallerPath comes from the catalog, so it is resolved inside the staging folder, never
        // outside it.
        var entrypoint = ContainedPath(stage, package.InstallerPath);
        if (package.InstallMode == "exe") { if (!File.Exists(entrypoint)) throw new FileNotFoundException("Installer not found", package.InstallerPath); return new(entrypoint, Array.Empty<string>(), stage, true); }
        // For INF mode the named file must exist in the staged folder. pnputil then adds and
        // installs it, with elevation.
        var directory = Path.GetDirectoryName(entrypoint); if (directory == null || !Directory.Exists(directory) || Directory.GetFiles(directory, Path.GetFileName(entrypoint)).Length == 0) throw new FileNotFoundException("INF driver not found", package.InstallerPath);
        return new(Path.Combine(Environment.SystemDirectory, "pnputil.exe"), new[] { "/add-driver", entrypoint, "/install" }, stage, true);
    }
    public async Task<int> InstallAsync(DownloadedDriver download, CancellationToken ct = default) { var plan = await PrepareInstallAsync(download, ct); return await _launcher.RunAsync(plan, ct); }
    /// <summary>
    /// RequestUri reflects where redirects ended up, so an HTTPS link that was redirected to HTTP
    /// is rejected.
    /// </summary>
    private static void EnsureHttpsResponse(HttpResponseMessage response) { var uri = response.RequestMessage?.RequestUri; if (uri != null && uri.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException("Driver download redirected to insecure transport"); }
    /// <summary>
    /// Checking the size first avoids hashing files of the wrong length. The hex digest is compared
    /// without regard to case, matching the lowercase folder name.
    /// </summary>
    private static async Task<bool> MatchesAsync(string path, DeviceDriverPackage package, CancellationToken ct) { if (!File.Exists(path) || new FileInfo(path).Length != package.Size) return false; await using var stream = File.OpenRead(path); var hash = await SHA256.HashDataAsync(stream, ct); return Convert.ToHexString(hash).Equals(package.Sha256, StringComparison.OrdinalIgnoreCase); }
    private static async Task ValidateFormatAsync(string path, string format, CancellationToken ct) {
        await using var stream = File.OpenRead(path); var magic = new byte[4]; if (await stream.ReadAsync(magic, ct) < 4) throw new InvalidDataException("Driver package is invalid");
        // Checks the standard signatures: "MZ" for executables, "PK" for zip, "MSCF" for cabinets.
        // Unknown formats always fail.
        var valid = format switch { "exe" => magic[0] == 'M' && magic[1] == 'Z', "zip" => magic[0] == 'P' && magic[1] == 'K', "cab" => magic.AsSpan().SequenceEqual("MSCF"u8), _ => false };
        if (!valid) throw new InvalidDataException("Server returned a document instead of a driver package");
    }
    /// <summary>
    /// Normalizes separators and resolves ".." before comparing. The trailing separator stops a
    /// sibling such as "install-ab2" from passing as inside "install-ab".
    /// </summary>
    private static string ContainedPath(string root, string relative) { var path = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar))); if (!path.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Archive path outside installation folder"); return path; }
    private static async Task ExtractZipAsync(string path, string target, CancellationToken ct) {
        // Limits are set from the archive's directory: at most 2,000 entries and 512 MiB of
        // declared uncompressed data.
        using var zip = ZipFile.OpenRead(path); if (zip.Entries.Count > 2_000 || zip.Entries.Sum(e => e.Length) > 512L * 1024 * 1024) throw new InvalidDataException("Driver archive too large");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in zip.Entries) {
            // The upper four bits 0xA000 of the Unix mode in the external attributes mark a
            // symbolic link, and any such entry rejects the whole archive.
            ct.ThrowIfCancellationRequested(); var relative = entry.FullName.Replace('\\', '/').TrimEnd('/'); if (!DeviceDriverCatalog.SafeRelativePath(relative) || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000) throw new InvalidDataException("Unsafe driver archive entry");
            // Duplicate detection ignores case, so two names differing only in case cannot
            // overwrite each other on Windows.
            var destination = ContainedPath(target, relative); if (!seen.Add(destination)) throw new InvalidDataException("Duplicate driver archive entry");
            // A name ending in "/" is a directory. Files are created with CreateNew, so extraction
            // never overwrites an existing file.
            if (entry.FullName.EndsWith('/')) Directory.CreateDirectory(destination); else { Directory.CreateDirectory(Path.GetDirectoryName(destination)!); await using var source = entry.Open(); await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None); await source.CopyToAsync(output, ct); }
        }
    }
}
