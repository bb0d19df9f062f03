using System.Net.Http;
using System.Text.RegularExpressions;

namespace CyroTo.Core.Update;

/// <summary>
/// The updater trust anchor and the shared settings of the update client: the embedded release
/// public key, the feed and download locations, the check interval and the User-Agent.
/// </summary>
public static class UpdatePublisher
{
    /// <summary>
    /// SubjectPublicKeyInfo DER of the release P-256 public key, base64. It contains no private
    /// key material.
    /// </summary>
    public const string PublicKeyBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEnE8xnReTVC9QoLTqvuI02b8cZzWrwDoucN3gjZZC8JuhwTowVgoIIlr5MyN0CaOPSR5nLUV95YYaCiTgprTDww==";

    /// <summary>Location of the update manifest.</summary>
    public const string DefaultFeedUrl = "https://updates.vendor.example/feed/latest.json";

    /// <summary>Base location of the release artifacts.</summary>
    public const string DefaultDownloadBaseUrl = "https://updates.vendor.example/dl";

    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(24);

    /// <summary>False when no release key is embedded.</summary>
    public static bool IsConfigured => !string.IsNullOrWhiteSpace(PublicKeyBase64);

    /// <summary>True for a bare artifact file name (no path).</summary>
    public static bool IsServableFileName(string name) => Regex.IsMatch(name, @"^[A-Za-z0-9][A-Za-z0-9._-]{0,200}$");

    /// <summary>
    /// Sent on every download request: the product name, the app version and the platform RID.
    /// </summary>
    public static string UserAgent => $"CyroToDriver/{AppVersion.Current} ({UpdateManifest.CurrentRid()})";

    /// <summary>
    /// The one place the update HTTP clients are built, so every client sends the User-Agent.
    /// </summary>
    internal static HttpClient CreateHttpClient(TimeSpan timeout)
    {
        var client = new HttpClient { Timeout = timeout };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        return client;
    }
}
