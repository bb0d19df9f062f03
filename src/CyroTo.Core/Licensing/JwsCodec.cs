using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CyroTo.Core.Licensing;

/// <summary>
/// Собственная проверка JWS формата compact на криптографии платформы — фиксированный
/// алгоритм ES256 не требует сторонней библиотеки.
/// </summary>
/// <remarks>
/// Все проверки строгие и обязательные; порядок: размер → формат → строгий base64url →
/// заголовок → известный ключ → длина подписи → проверка подписи → JSON-объект нагрузки.
/// Документ либо проходит всю цепочку, либо отказывается.
/// </remarks>
public static class Jws
{
    /// <summary>
    /// The typ values are compared exactly. Changing one makes every document already signed with
    /// it fail with TYP.
    /// </summary>
    public const string TypLicense = "cbl";
    public const string TypPacket = "cbp";
    public const string TypKeyring = "cbk";
    public const string TypTime = "cbt";
    public const string TypAccount = "cba";

    /// <summary>Заголовки, чьё присутствие обязано отказать: они меняют трактовку ключа и раскладку подписи.</summary>
    private static readonly string[] ForbiddenHeaders =
    [
        "jku", "jwk", "x5u", "x5c", "crit",
    ];

    /// <summary>
    /// Проверить подпись и вернуть (kid, JSON-payload). Любое отклонение — отказ.
    /// </summary>
    /// <param name="maxLen">Наибольшая длина документа в символах.</param>
    /// <param name="resolveKid">Вернёт SPKI/DER для известного kid или <c>null</c> для неизвестного.</param>
    /// <exception cref="JwsException">С кодом, по которому отказы различаются, не разбирая текст.</exception>
    public static JwsResult Verify(string jws, string expectedTyp, Func<string, byte[]?> resolveKid, int maxLen = 16 * 1024)
    {
        ArgumentNullException.ThrowIfNull(jws);

        // The length is checked before splitting or decoding, which bounds the work done on
        // untrusted input. The default limit is 16384 characters.
        if (jws.Length > maxLen)
        {
            throw new JwsException("OVERSIZE", "Документ длиннее допустимого");
        }
        // "a.b" gives two parts and "a.b.c.d" gives four; both fail with FORMAT.
        string[] parts = jws.Split('.');
        // Ровно три сегмента: ни отброшенного, ни дополнительного.
        if (parts.Length != 3)
        {
            throw new JwsException("FORMAT", "Ожидались ровно два разделителя «.»");
        }
        if (!Base64Url.TryDecode(parts[0], out byte[] headerBytes)
            || !Base64Url.TryDecode(parts[1], out byte[] payloadBytes)
            || !Base64Url.TryDecode(parts[2], out byte[] sig))
        {
            throw new JwsException("FORMAT", "Сегмент не является строгим base64url");
        }

        JsonElement header = ParseObject(headerBytes, "Заголовок");
        // alg is pinned before any key lookup, so "none" or any other algorithm fails regardless
        // of kid.
        if (!TryStr(header, "alg", out string? alg) || alg != "ES256")
        {
            throw new JwsException("ALG", "Недопустимый alg");
        }
        // Домен подписи — в защищённом заголовке, до выбора ключа: иначе ответ одного
        // типа можно было бы выдать за другой.
        if (!TryStr(header, "typ", out string? typ) || typ != expectedTyp)
        {
            throw new JwsException("TYP", "Чужой домен подписи");
        }
        // Запрещённые заголовки отвергаются до обращения к ключу.
        foreach (string name in ForbiddenHeaders)
        {
            // Presence alone causes rejection, even when the value is null.
            if (HasProperty(header, name))
            {
                throw new JwsException("HEADER", "Запрещённый заголовок " + name);
            }
        }
        // An empty kid is rejected here, so resolveKid never receives one.
        if (!TryStr(header, "kid", out string? kid) || kid.Length == 0)
        {
            throw new JwsException("KID", "Нет kid");
        }
        byte[]? der = resolveKid(kid);
        if (der is null)
        {
            throw new JwsException("KID", "Неизвестный или отозванный kid");
        }
        // Подпись ES256 в формате IEEE P1363 — ровно 64 байта.
        if (sig.Length != 64)
        {
            throw new JwsException("SIG", "Подпись не P1363 (ожидалось 64 байта)");
        }

        // The segments are signed exactly as received, not re-encoded. Strict base64url has
        // already ensured they are ASCII.
        byte[] signingInput = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
        bool ok;
        try
        {
            using var pub = ECDsa.Create();
            pub.ImportSubjectPublicKeyInfo(der, out _);
            ok = pub.VerifyData(signingInput, sig, HashAlgorithmName.SHA256); // IEEE P1363 по умолчанию
        }
        catch (CryptographicException)
        {
            // A resolved key that fails to import is reported as KID, not SIG.
            throw new JwsException("KID", "Ключ kid не является корректным SPKI P-256");
        }
        if (!ok)
        {
            throw new JwsException("SIG", "Подпись не сошлась");
        }

        // После проверки: некорректная структура нагрузки не должна смешиваться с ошибкой подписи.
        JsonElement payload = ParseObject(payloadBytes, "Полезная нагрузка");

        return new JwsResult(kid, payload);
    }

    /// <summary>
    /// Подписать документ; <paramref name="payloadJson"/> подаётся уже сериализованным.
    /// </summary>
    internal static string Sign(string typ, string kid, string payloadJson, ECDsa key)
    {
        // The header holds exactly alg, typ and kid, the fields Verify requires, and none of
        // ForbiddenHeaders.
        string header = $"{{\"alg\":\"ES256\",\"typ\":\"{typ}\",\"kid\":\"{kid}\"}}";
        string signingInput = Base64Url.Encode(Encoding.UTF8.GetBytes(header)) + "."
                              + Base64Url.Encode(Encoding.UTF8.GetBytes(payloadJson));
        // SignData on a byte array produces P1363. With a P-256 key, that is the 64 bytes Verify
        // expects.
        byte[] sig = key.SignData(Encoding.ASCII.GetBytes(signingInput), HashAlgorithmName.SHA256);
        return signingInput + "." + Base64Url.Encode(sig);
    }

    /// <summary>Клон — элемент переживает освобождение документа.</summary>
    private static JsonElement ParseObject(byte[] json, string what)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                // This JwsException is not a JsonException, so the catch below passes it through
                // unchanged.
                throw new JwsException("FORMAT", what + " не является JSON-объектом");
            }
            // The clone is needed because doc is disposed when the using block ends.
            return doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            throw new JwsException("FORMAT", what + " не является JSON");
        }
    }

    private static bool HasProperty(JsonElement obj, string name) => obj.TryGetProperty(name, out _);

    private static bool TryStr(JsonElement obj, string name, out string value)
    {
        value = "";
        // A present but non-string value, such as "kid": 5, counts as absent.
        if (obj.TryGetProperty(name, out JsonElement el) && el.ValueKind == JsonValueKind.String)
        {
            value = el.GetString()!;
            return true;
        }
        return false;
    }
}

/// <summary>Отказ формата или подписи JWS — с кодом ошибки, по которому отказы различаются, не разбирая текст.</summary>
public sealed class JwsException(string code, string message) : Exception(message)
{
    /// <summary>
    /// Verify throws the codes OVERSIZE, FORMAT, ALG, TYP, HEADER, KID and SIG. CbpReader reports
    /// them as "jws:" followed by the code.
    /// </summary>
    public string Code { get; } = code;
}

/// <summary>Проверенный документ: kid и JSON-полезная нагрузка.</summary>
public readonly record struct JwsResult(string Kid, JsonElement Payload);

/// <summary>
/// Ключ из набора ключей: kid, открытый ключ SPKI/DER, назначение и статус.
/// </summary>
public sealed record KeyringKey(string Kid, byte[] SpkiDer, string Use, string Status);
