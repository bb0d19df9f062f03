using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CyroTo.Core.Licensing;

namespace CyroTo.Tests;

/// <summary>
/// A licence server played by the test: keys it made itself, a keyring signed by its root,
/// and envelopes signed for the very request (nonce, body hash). <see cref="Answer"/> decides
/// the result, data and licence of each POST. Nothing here is shipped.
/// </summary>
internal sealed class LicenseServerFake : ILicenseTransport, IDisposable
{
    /// <summary>
    /// Root signs the keyring, Packets (kid s1) signs time and reply envelopes, and Licences (kid
    /// lic1) signs licences.
    /// </summary>
    public readonly TestKey Root = new(), Packets = new(), Licences = new();
    public Func<string, JsonElement, (string Result, object? Data, string? License)> Answer = (_, _) => ("ok", null, null);
    public List<string> Paths { get; } = [];

    /// <summary>
    /// The trust holds only the root and lic1 keys, so the s1 key reaches the client only through
    /// the /v1/keys keyring.
    /// </summary>
    public LicenseTrust NewTrust() => new(Root.Spki, new Dictionary<string, byte[]> { ["lic1"] = Licences.Spki });

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>A cbl licence bound to the install, with a term of <paramref name="tier"/> unless null.</summary>
    public string License(string installId, string? tier = "pro", long? exp = null, object? hwParts = null, string jti = "L1", long seq = 1)
    {
        var now = Now;
        // The default term is 30 days. iat and nbf are set 60 s back so the licence is already
        // valid.
        var until = exp ?? now + 30 * 86400;
        var payload = new Dictionary<string, object?>
        {
            ["v"] = 1, ["iss"] = "cb-lic", ["jti"] = jti, ["seq"] = seq, ["iat"] = now - 60, ["nbf"] = now - 60, ["exp"] = until,
            ["kind"] = "anon", ["base"] = new { tier = "start" },
            ["hw"] = new { v = "hw1", kdf = "state.key/v1", parts = hwParts ?? new { } },
            ["cnf"] = new { iids = new[] { installId } },
        };
        // With a null tier the term is left out, and only the base tier "start" remains.
        if (tier != null) payload["term"] = new { tier, until };
        return Licences.Sign(Jws.TypLicense, "lic1", JsonSerializer.Serialize(payload));
    }

    public Task<TransportResult?> SendAsync(HttpMethod method, string pathWithQuery, byte[]? body, SignedHeaders? headers, CancellationToken ct = default)
    {
        Paths.Add(pathWithQuery);
        string jose;
        if (pathWithQuery == "/v1/keys")
        {
            jose = Root.Sign(Jws.TypKeyring, "root1", JsonSerializer.Serialize(new
            {
                keyring_seq = 1,
                keys = new[] { new { kid = "s1", spki = Convert.ToBase64String(Packets.Spki), use = "sig", status = "active" } },
            }));
        }
        else if (pathWithQuery.StartsWith("/v1/time?n=", StringComparison.Ordinal))
        {
            // "/v1/time?n=" is 11 characters, so the rest of the path is the nonce, echoed back in
            // the signed reply.
            jose = Packets.Sign(Jws.TypTime, "s1", JsonSerializer.Serialize(new { iss = "cb-lic", n = pathWithQuery[11..], server_time = Now }));
        }
        else
        {
            // Any other path must bring a JSON body and signed headers, or the null-forgiving
            // accesses throw.
            var (result, data, license) = Answer(pathWithQuery, JsonDocument.Parse(body!).RootElement.Clone());
            jose = Packets.Sign(Jws.TypPacket, "s1", JsonSerializer.Serialize(new
            {
                v = 1, iss = "cb-lic", iat = Now, nonce = headers!.Nonce,
                req = "sha256:" + Convert.ToHexString(SHA256.HashData(body!)).ToLowerInvariant(),
                op = pathWithQuery, result, install_id = headers.Install, license, data, keyring_seq = 1, server_time = Now,
            }));
        }
        // The status is always 200; outcomes are carried only by the signed result field.
        return Task.FromResult<TransportResult?>(new TransportResult(200, "application/jose", Encoding.ASCII.GetBytes(jose)));
    }

    public void Dispose()
    {
        Root.Dispose();
        Packets.Dispose();
        Licences.Dispose();
    }
}

/// <summary>A licence server that can never be reached.</summary>
internal sealed class RefusingLicenseTransport : ILicenseTransport
{
    public Task<TransportResult?> SendAsync(HttpMethod method, string pathWithQuery, byte[]? body, SignedHeaders? headers, CancellationToken ct = default)
        => Task.FromResult<TransportResult?>(null);
}

/// <summary>A fresh temp folder, removed after the test.</summary>
internal sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("cyroto-test-").FullName;
    public void Dispose()
    {
        // A delete that fails with IOException is ignored, and the folder may stay behind.
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}
