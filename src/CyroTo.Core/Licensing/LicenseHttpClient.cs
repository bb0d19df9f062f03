/*
 * Implements the license transport over HttpClient. It sends one request with a JSON body and the
 * signed CB-* headers, and returns the raw status, content type and body for any status code.
 * Network failures and timeouts that the caller did not ask for both come back as null, meaning
 * "no connection". A caller's own cancellation still propagates. The instance disposes the
 * HttpClient only when it created that client itself.
 */
namespace CyroTo.Core.Licensing;

using System.Net.Http.Headers;

/// <summary>HttpClient transport of the license server. `EnsureSuccessStatusCode` is not used:
/// the body of a server rejection carries an error that <see cref="LicenseClient"/> must understand
/// and respond to.</summary>
public sealed class LicenseHttpClient : ILicenseTransport, IDisposable
{
    readonly HttpClient _http;
    /// <summary>
    /// True only when the constructor created the HttpClient; Dispose checks it so that a caller's
    /// client is never disposed here.
    /// </summary>
    readonly bool _ownsHttp;

    public LicenseHttpClient(HttpClient? http = null)
    {
        // The 15-second timeout applies only to the client created here, and a supplied client
        // keeps its own timeout. A base address is filled in only when the client has none.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        _http.BaseAddress ??= new Uri("https://api.cyroto.example");
        _ownsHttp = http is null;
    }

    public async Task<TransportResult?> SendAsync(HttpMethod method, string pathWithQuery, byte[]? body, SignedHeaders? headers, CancellationToken ct = default)
    {
        try
        {
            using var request = new HttpRequestMessage(method, pathWithQuery);
            // GET and HEAD requests carry no body.
            if (method != HttpMethod.Get && method != HttpMethod.Head)
                request.Content = new ByteArrayContent(body!) { Headers = { ContentType = new MediaTypeHeaderValue("application/json") } };
            if (headers is not null)
            {
                // Header values are added as given, with no format parsing; Idempotency-Key and
                // CB-Kids are sent only when present.
                request.Headers.TryAddWithoutValidation("CB-Install", headers.Install);
                request.Headers.TryAddWithoutValidation("CB-Ts", headers.Ts);
                request.Headers.TryAddWithoutValidation("CB-Nonce", headers.Nonce);
                request.Headers.TryAddWithoutValidation("CB-Sig", headers.Sig);
                if (headers.Idem is not null)
                    request.Headers.TryAddWithoutValidation("Idempotency-Key", headers.Idem);
                if (headers.Kids is not null)
                    request.Headers.TryAddWithoutValidation("CB-Kids", headers.Kids);
            }
            // The whole response body is buffered before it is returned, so the response can be
            // disposed immediately afterwards.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct);
            var bodyBytes = await response.Content.ReadAsByteArrayAsync(ct);
            return new TransportResult((int)response.StatusCode, response.Content.Headers.ContentType?.ToString(), bodyBytes);
        }
        catch (HttpRequestException)
        {
            return null; // нет сети
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }

    public void Dispose()
    {
        if (_ownsHttp)
            _http.Dispose();
    }
}
