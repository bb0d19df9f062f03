using System.Runtime.InteropServices;
using System.Text.Json.Serialization;

namespace CyroTo.Core.Update;

/// <summary>
/// Update manifest: the JSON document the update server publishes at the feed URL.
/// </summary>
public sealed class UpdateManifest
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("released")] public string? Released { get; set; }
    [JsonPropertyName("notes")] public string? Notes { get; set; }
    [JsonPropertyName("minUpgradableFrom")] public string? MinUpgradableFrom { get; set; }
    [JsonPropertyName("artifacts")] public List<UpdateArtifact> Artifacts { get; set; } = [];

    /// <summary>The artifact for the running platform, or null when the release has none.</summary>
    public UpdateArtifact? ForCurrentPlatform()
    {
        var rid = CurrentRid();
        // The match ignores case. If several artifacts share the RID, the first one wins.
        return Artifacts.FirstOrDefault(a => string.Equals(a.Rid, rid, StringComparison.OrdinalIgnoreCase));
    }

    public static string CurrentRid()
    {
        var os = OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : OperatingSystem.IsLinux() ? "linux" : "unknown";
        var arch = RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X64 => "x64",
            Architecture.X86 => "x86",
            Architecture.Arm64 => "arm64",
            _ => "unknown",
        };
        // The RID takes the form "linux-arm64". An unrecognised OS or architecture still yields a
        // string, e.g. "unknown-x64".
        return $"{os}-{arch}";
    }
}
