using System.Text.Json.Serialization;

namespace CyroTo.Core.Update;

/// <summary>One platform build of a release: its runtime id, download location, size and SHA-256 (hex).</summary>
public sealed class UpdateArtifact
{
    [JsonPropertyName("rid")] public string Rid { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
}

public enum UpdateOutcome { Installed, RolledBack }
