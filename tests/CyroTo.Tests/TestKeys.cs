using System.Security.Cryptography;
using System.Text;
using CyroTo.Core.Licensing;

namespace CyroTo.Tests;

/// <summary>ES256 keys made by the tests themselves (never shipped) and documents signed with them.</summary>
internal sealed class TestKey : IDisposable
{
    /// <summary>
    /// Each instance makes its own P-256 key, so its signatures verify only against this instance's
    /// Spki.
    /// </summary>
    public ECDsa Key { get; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public byte[] Spki => Key.ExportSubjectPublicKeyInfo();

    public string Sign(string typ, string kid, string payloadJson) => Jws.Sign(typ, kid, payloadJson, Key);

    /// <summary>A compact JWS with a header of the test's choosing.</summary>
    public string SignRaw(string headerJson, string payloadJson)
    {
        var input = Base64Url.Encode(Encoding.UTF8.GetBytes(headerJson)) + "." + Base64Url.Encode(Encoding.UTF8.GetBytes(payloadJson));
        // The signature covers the ASCII bytes of "header.payload"; SignData returns the fixed
        // 64-byte r||s form that ES256 expects.
        return input + "." + Base64Url.Encode(Key.SignData(Encoding.ASCII.GetBytes(input), HashAlgorithmName.SHA256));
    }

    public void Dispose() => Key.Dispose();
}
