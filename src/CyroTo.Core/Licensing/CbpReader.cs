using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CyroTo.Core.Licensing;

/// <summary>
/// Чтение ответа сервера. Проверяет по ключу из <see cref="LicenseTrust"/>, что ответ создал
/// доверенный сервер, именно на этот запрос и эту заявку. Не принимает решений — это делает
/// <see cref="CbpVerdict"/>.
/// </summary>
/// <remarks>
/// Порядок проверок:
/// <list type="number">
/// <item>
///   <description>
///   Подпись — первой, до чтения любого поля. JWS сверяется с доверенными ключами подписи,
///   так что чужой ответ отклоняется до разбора нагрузки.
///   </description>
/// </item>
/// <item>
///   <description>
///   <c>iss</c> — точное совпадение с ожидаемым издателем.
///   </description>
/// </item>
/// <item>
///   <description>
///   <c>nonce</c> — должен принадлежать одному из открытых запросов. Так закрывается повтор
///   старого ответа.
///   </description>
/// </item>
/// <item>
///   <description>
///   <c>req</c>, если он есть, сверяется с SHA-256 тела отправленного запроса — иначе ответ
///   можно было бы подставить к чужой заявке.
///   </description>
/// </item>
/// </list>
/// Отказ по любой из проверок 1–4 — это <see cref="CbpStatus.Unreachable"/> с основанием.
/// </remarks>
public static class CbpReader
{
    /// <summary>
    /// Разобрать ответ сервера. <paramref name="nonceAccepted"/> возвращает истину, если одноразовая
    /// метка принадлежит одному из открытых запросов — их ведёт вызывающий код.
    /// </summary>
    public static CbpVerdict Read(
        string rawJws,
        Func<string, bool> nonceAccepted,
        ReadOnlySpan<byte> requestBody,
        LicenseTrust trust,
        int keyringSeq)
    {
        JwsResult jws;
        try
        {
            // Signature and typ "cbp" are checked before any field is read. ResolveSig knows only
            // packet keys, so a license or keyring document cannot pass as a response.
            jws = Jws.Verify(rawJws, Jws.TypPacket, trust.ResolveSig);
        }
        catch (JwsException e)
        {
            // Only JwsException becomes a verdict, with a reason such as "jws:SIG". The
            // ArgumentNullException that Verify throws for a null rawJws propagates.
            return Unreachable("jws:" + e.Code);
        }

        JsonElement p = jws.Payload;

        // A missing or non-string iss reads as null and fails this exact comparison.
        if (OptStr(p, "iss") != "cb-lic")
        {
            return Unreachable("iss");
        }

        string? nonce = OptStr(p, "nonce");
        // A null nonce is rejected before the callback runs, so nonceAccepted never receives null.
        if (nonce is null || !nonceAccepted(nonce))
        {
            return Unreachable("nonce");
        }

        string? req = OptStr(p, "req");
        // req is optional. Without it, the response is bound to the request only by its nonce.
        if (req != null)
        {
            // ToHexString yields uppercase, so lowercasing is required to match. The result is
            // "sha256:" followed by 64 hex digits.
            string mine = "sha256:" + Convert.ToHexString(SHA256.HashData(requestBody)).ToLowerInvariant();
            if (!FixedEquals(req, mine))
            {
                return Unreachable("req");
            }
        }

        // Missing or mistyped fields become 0, "" or null, so parsing never rejects a verified
        // payload.
        CbpEnvelope env = ParseEnvelope(p);

        // Курс ключей берётся из подписанной полезной нагрузки.
        bool keyringStale = env.KeyringSeq > keyringSeq;

        // The keyring is stale only when the payload sequence is strictly higher. Local 5 with
        // payload 6 gives true; payload 5 or 4 gives false.
        return new CbpVerdict(CbpStatus.Ok, env, null, keyringStale);
    }

    /// <summary>
    /// Перегрузка с одним ожидаемым <c>nonce</c>.
    /// </summary>
    public static CbpVerdict Read(
        string rawJws,
        string expectedNonce,
        ReadOnlySpan<byte> requestBody,
        LicenseTrust trust,
        int keyringSeq)
        => Read(rawJws, n => FixedEquals(n, expectedNonce), requestBody, trust, keyringSeq);

    /// <summary>
    /// Проверка вложенной лицензии CBL. <c>kid</c> сверяется ключами лицензий
    /// (<see cref="LicenseTrust.ResolveLic"/>), а не ключами пакетов.
    /// </summary>
    public static CblLicense? VerifyLicense(CbpEnvelope env, LicenseTrust trust)
    {
        if (env.LicenseJws is null)
        {
            return null;
        }
        // Unlike Read, this method lets a JwsException propagate to the caller.
        JwsResult result = Jws.Verify(env.LicenseJws, Jws.TypLicense, trust.ResolveLic);
        return CblLicense.Parse(result.Payload);
    }

    // ───────────────────────── разбор полезной нагрузки ───────────────────

    private static CbpEnvelope ParseEnvelope(JsonElement p)
    {
        int v = Int(p, "v");
        string iss = OptStr(p, "iss") ?? "";
        long iat = Long(p, "iat");
        string? nonce = OptStr(p, "nonce");
        string? req = OptStr(p, "req");
        string? idem = OptStr(p, "idem");
        string? op = OptStr(p, "op");
        string result = OptStr(p, "result") ?? "";
        string? installId = OptStr(p, "install_id");
        string? license = OptStr(p, "license");
        // When data is absent, the result is a default element with ValueKind Undefined.
        JsonElement data = p.TryGetProperty("data", out JsonElement d) ? d.Clone() : default;
        int seq = Int(p, "keyring_seq");
        // An absent, non-numeric or out-of-range next_checkin stays null, unlike Long, which
        // returns 0.
        long? next = p.TryGetProperty("next_checkin", out JsonElement n) && n.ValueKind == JsonValueKind.Number
            && n.TryGetInt64(out long l) ? l : null;
        long serverTime = Long(p, "server_time");

        return new CbpEnvelope(v, iss, iat, nonce, req, idem, op, result, installId, license, data, seq, next, serverTime);
    }

    /// <summary>
    /// A failed verdict carries no envelope and never marks the keyring stale.
    /// </summary>
    private static CbpVerdict Unreachable(string reason)
        => new(CbpStatus.Unreachable, null, reason, false);

    /// <summary>Сравнение фиксированного времени.</summary>
    private static bool FixedEquals(string a, string b)
    {
        // A length mismatch returns at once, so only inputs of equal length are compared in fixed
        // time.
        byte[] x = Encoding.UTF8.GetBytes(a);
        byte[] y = Encoding.UTF8.GetBytes(b);
        return x.Length == y.Length && CryptographicOperations.FixedTimeEquals(x, y);
    }

    private static string? OptStr(JsonElement o, string n) =>
        o.TryGetProperty(n, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Absent, non-numeric, fractional or out-of-range values give 0, for example 3.5 or
    /// 2147483648.
    /// </summary>
    private static int Int(JsonElement o, string n) =>
        o.TryGetProperty(n, out JsonElement v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i) ? i : 0;

    private static long Long(JsonElement o, string n) =>
        o.TryGetProperty(n, out JsonElement v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long i) ? i : 0;
}
