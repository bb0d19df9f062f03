namespace CyroTo.Server;

/// <summary>Separates "something on this port" from "ours": startup kill-and-respawn must never terminate an
/// unrelated listener that happens to occupy the driver port.</summary>
public static class InstanceProbe
{
    static readonly System.Net.Http.HttpClient Http = new() { Timeout = TimeSpan.FromMilliseconds(700) };

    public static async Task<bool> IsOurInstanceAsync(string host, int port, CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(System.Net.Http.HttpMethod.Get, $"http://{host}:{port}/instance");
            using var resp = await Http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode) return false;
            var body = await resp.Content.ReadAsStringAsync(ct);
            return body.StartsWith("cyroto-driver", StringComparison.Ordinal);
        }
        catch (Exception) { return false; }
    }
}
