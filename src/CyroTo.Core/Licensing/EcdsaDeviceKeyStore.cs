using System;
using System.Security.Cryptography;

namespace CyroTo.Core.Licensing;

/// <summary>
/// Хранилище закрытого ключа устройства на ECDSA P-256 платформы — без сторонних
/// подписывающих библиотек.
/// <para>
/// Закрытый ключ наружу выходит только в PKCS#8 по явному вызову <see cref="ExportPkcs8"/>.
/// Идентификатор установки — base64url от SHA-256 открытого ключа (SPKI/DER).
/// </para>
/// </summary>
public sealed class EcdsaDeviceKeyStore : IDeviceKeyStore, IDisposable
{
    private readonly ECDsa _ecdsa;

    public string InstallId { get; }

    public byte[] PublicSpkiDer { get; }

    private EcdsaDeviceKeyStore(ECDsa ecdsa)
    {
        // The store owns the instance from here on, and Dispose releases it.
        _ecdsa = ecdsa;
        // InstallId depends only on the public key, so the same key always yields the same id. A
        // key restored from PKCS#8 keeps its id.
        PublicSpkiDer = ecdsa.ExportSubjectPublicKeyInfo();
        InstallId = Base64Url.Encode(SHA256.HashData(PublicSpkiDer));
    }

    /// <summary>Новый случайный ключ (первый пуск).</summary>
    public static EcdsaDeviceKeyStore Create() =>
        new(ECDsa.Create(ECCurve.NamedCurves.nistP256));

    /// <summary>
    /// Готовый ключ; владелец — хранилище.
    /// </summary>
    public static EcdsaDeviceKeyStore FromEcdsa(ECDsa ecdsa) =>
        new(ecdsa ?? throw new ArgumentNullException(nameof(ecdsa)));

    /// <summary>Восстановить из снимка PKCS#8.</summary>
    public static EcdsaDeviceKeyStore FromPkcs8(ReadOnlySpan<byte> pkcs8)
    {
        var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(pkcs8, out _);
        return new EcdsaDeviceKeyStore(ecdsa);
    }

    /// <summary>
    /// Снимок закрытого ключа в PKCS#8.
    /// </summary>
    public byte[] ExportPkcs8() => _ecdsa.ExportPkcs8PrivateKey();

    /// <summary>
    /// The default P1363 format gives 64 bytes for a P-256 key, which is the length Jws.Verify
    /// requires. ToArray copies the data on every call.
    /// </summary>
    public byte[] SignData(ReadOnlySpan<byte> data) =>
        _ecdsa.SignData(data.ToArray(), HashAlgorithmName.SHA256);

    public void Dispose() => _ecdsa.Dispose();
}
