/*
 * Builds a newline-joined canonical string from the request parts and a lowercase hex SHA-256 of
 * the body. It signs that string's ASCII bytes with the device key. The Base64Url signature is
 * returned with the install id, timestamp, nonce, and the optional idempotency key and key ids as
 * header values. NewToken supplies random identifiers.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace CyroTo.Core.Licensing;

/// <summary>
/// Каноникализация и подпись запросов.
/// Канонические поля: версия, метод, хост, путь со строкой запроса, timestamp, nonce, idempotency-key, hex-SHA256 тела.
/// </summary>
public static class RequestSigner
{
    public static string Canonical(string method, string host, string pathWithQuery,
                                   long unixTs, string nonce, string? idemKey, ReadOnlySpan<byte> body)
    {
        var bodyHash = Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();
        // A null idempotency key becomes an empty line, so the canonical form keeps eight lines.
        return string.Join('\n',
            "v1",
            method,
            host,
            pathWithQuery,
            unixTs.ToString(CultureInfo.InvariantCulture),
            nonce,
            idemKey ?? "",
            bodyHash);
    }

    public static SignedHeaders Sign(IDeviceKeyStore key, string method, string host, string pathWithQuery,
                                     ReadOnlySpan<byte> body, long unixTs, string nonce,
                                     string? idemKey = null, IEnumerable<string>? kids = null)
    {
        var canon  = Canonical(method, host, pathWithQuery, unixTs, nonce, idemKey, body);
        var sig    = key.SignData(Encoding.ASCII.GetBytes(canon));
        // An empty kids sequence joins to an empty string, which is then sent as a null header.
        var kidsCsv = kids == null ? null : string.Join(',', kids);
        return new SignedHeaders(
            Install:  key.InstallId,
            Ts:       unixTs.ToString(CultureInfo.InvariantCulture),
            Nonce:    nonce,
            Sig:      Base64Url.Encode(sig),
            Idem:     idemKey,
            Kids:     string.IsNullOrEmpty(kidsCsv) ? null : kidsCsv);
    }

    /// <summary>
    /// Encodes 16 random bytes; LocalLicenseStorage also uses this for a fresh EnrollIdem.
    /// </summary>
    public static string NewToken() => Base64Url.Encode(RandomNumberGenerator.GetBytes(16));
}
