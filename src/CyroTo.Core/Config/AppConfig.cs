/*
 * Holds the driver settings and their defaults, and persists them as indented JSON. Load returns
 * defaults when the file is missing, holds JSON null or fails to parse or read. Save writes a
 * temporary file and then moves it over config.json.
 */
using System.Text.Json;
using CyroTo.Core.Devices.Bridges;

namespace CyroTo.Core.Config;

/// <summary>
/// Driver settings, kept as JSON in <see cref="ConfigDirectory"/>/config.json. A missing or broken
/// file gives the defaults.
/// </summary>
public sealed class AppConfig
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public string Host { get; set; } = "localhost";
    public int Port { get; set; } = 27180;
    public bool AutoStartServer { get; set; } = true;
    public bool AutostartOnLogin { get; set; }
    public bool StartMinimizedToTray { get; set; } = true;
    public string? DefaultDeviceId { get; set; }
    /// <summary>Bridge bus speed, the name of a <see cref="Hal.I2cSpeed"/> value.</summary>
    public string I2cSpeed { get; set; } = nameof(Hal.I2cSpeed.Standard100k);
    /// <summary>
    /// The default Whistle clock comes from WhistleSyncI2cBus.DefaultSclKhz.
    /// </summary>
    public int WhistleSpeedKhz { get; set; } = WhistleSyncI2cBus.DefaultSclKhz;
    public bool WhistleBitBang { get; set; } = true;
    public bool PortDetect { get; set; } = true;
    public int PortDetectSeconds { get; set; } = 10;
    public bool UpdateCheckEnabled { get; set; } = true;
    public DateTime? LastUpdateCheckUtc { get; set; }
    public bool SendMetrics { get; set; } = true;
    public string? UiLanguage { get; set; }
    public bool LicenseEnabled { get; set; } = true;
    public bool LicenseEnforcement { get; set; } = true;
    /// <summary>
    /// How often the licence check-in runs by default: every 6 hours.
    /// </summary>
    public TimeSpan LicenseCheckinInterval { get; set; } = TimeSpan.FromHours(6);

    /// <summary>The user's application-data folder + CyroToDriver.</summary>
    public static string ConfigDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "CyroToDriver");

    private static string FilePath => Path.Combine(ConfigDirectory, "config.json");

    public static AppConfig Load()
    {
        try
        {
            // Deserialize gives null for a file containing the literal null, and that case also
            // falls back to defaults.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(FilePath), Json) ?? new AppConfig()
                : new AppConfig();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // Only JSON, IO and access errors are swallowed here; any other exception propagates
            // to the caller.
            return new AppConfig();
        }
    }

    public void Save()
    {
        // Creating the folder first lets Save work on a first run, before the folder exists.
        Directory.CreateDirectory(ConfigDirectory);
        var tmp = FilePath + ".tmp";
        // The data goes to config.json.tmp first, so a failure while writing leaves the previous
        // config.json intact.
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
        // The move with overwrite replaces the old file in one step once the temporary file is
        // complete.
        File.Move(tmp, FilePath, overwrite: true);
    }

    /// <summary>The configured bridge speed; unknown text means 100 kHz.</summary>
    public Hal.I2cSpeed ParseI2cSpeed() =>
        Enum.TryParse<Hal.I2cSpeed>(I2cSpeed, true, out var speed) && Enum.IsDefined(speed) ? speed : Hal.I2cSpeed.Standard100k;

    /// <summary>
    /// Takes the port as an argument instead of using Port, so a URL can be built for a port other
    /// than the configured one.
    /// </summary>
    public string UrlFor(int port) => $"http://{Host}:{port}/";
}
