/*
 * Creates the background license agent when licensing can run, and returns null when it is
 * switched off in the config or no trust anchors are available. Before the client is built, it
 * loads or creates the device key and the state key from local storage, which by default sits in a
 * "license" subfolder of the config directory. Enrollment input is supplied through a delegate, so
 * hardware is collected again on each call. A metrics callback is wired in only when the config
 * allows sending metrics.
 */
namespace CyroTo.Core.Licensing;

using CyroTo.Core.Config;
using CyroTo.Core.Hw;
using CyroTo.Core.Sys;

public static class LicenseHost
{
    /// <summary>Папка лицензии — подпапка «license» в каталоге конфигурации.</summary>
    public static string StorageDir => Path.Combine(AppConfig.ConfigDirectory, "license");

    /// <summary>
    /// A trust or transport passed in replaces the embedded anchors or the default HTTP transport.
    /// </summary>
    public static LicenseAgent? TryCreate(
        AppConfig config,
        Action<LicenseState> onState,
        Action<Exception>? onError = null,
        ILicenseTransport? transport = null,
        LicenseTrust? trust = null,
        string? storageDir = null)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(onState);

        if (!config.LicenseEnabled)
            return null;
        trust ??= LicenseTrustAnchors.TryLoadEmbedded();
        if (trust is null)
            return null;

        var storage = new LocalLicenseStorage(storageDir ?? StorageDir);
        var deviceKey = storage.LoadOrCreateDeviceKey();
        var stateKey = storage.LoadOrCreateStateKey();
        var client = new LicenseClient(transport ?? new LicenseHttpClient(), deviceKey, trust, stateKey);

        var hwSource = HwComponentSource.ForCurrentOs();
        Func<IReadOnlyDictionary<string, object>?>? meta = config.SendMetrics ? () => SystemMetrics.Collect(AppVersion.Current) : null;
        // The hardware source is created once, but Collect runs each time the agent invokes the
        // input factory.
        return new LicenseAgent(client, storage, trust, () => BuildInput(hwSource.Collect()), onState, onError: onError, meta: meta);
    }

    static EnrollInput BuildInput(HwComponents hw) => new(
        Hw: hw,
        EulaVer: "1.0",
        EulaPrivacyVer: "1.0",
        HostOs: OsName(),
        HostOsVersion: Environment.OSVersion.Version.ToString(),
        DriverVersion: AppVersion.Current);

    /// <summary>
    /// Any platform other than Windows, macOS or Linux is reported as "unknown".
    /// </summary>
    static string OsName() => OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : OperatingSystem.IsLinux() ? "linux" : "unknown";
}
