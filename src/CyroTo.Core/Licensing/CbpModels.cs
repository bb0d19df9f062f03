using System.Text.Json;

namespace CyroTo.Core.Licensing;

/// <summary>
/// CblLicense v1 payload. Parsed once from the raw JSON; the base, term, limit and hardware
/// blocks are kept as JSON elements, and the whole payload is retained.
/// </summary>
public sealed record CblLicense(
    string Jti, long Seq, long Iat, long Nbf, long Exp,
    string Kind, string? IssChannel,
    JsonElement Base, JsonElement? Term, JsonElement Lim,
    JsonElement Hw, JsonElement Payload)
{
    public bool HasTerm => Term is not null;

    /// <summary>Parse a CblLicense from raw JSON. Missing OPTIONAL fields default; missing
    /// claims map to null / empty elements (validated later by the verifier).</summary>
    public static CblLicense Parse(JsonElement p)
    {
        var jti  = Str(p, "jti");
        var seq  = Long(p, "seq");
        var iat  = Long(p, "iat");
        var nbf  = Long(p, "nbf");
        var exp  = Long(p, "exp");
        var kind = Str(p, "kind");
        var issC = OptStr(p, "iss_channel");
        var b    = Obj(p, "base");
        // Term is null unless "term" is a JSON object. A JSON null or any other kind counts as
        // absent, so HasTerm is false.
        var term = p.TryGetProperty("term", out var t) && t.ValueKind == JsonValueKind.Object ? t.Clone() : (JsonElement?)null;
        var lim  = Obj(p, "lim");
        var hw   = Obj(p, "hw");
        // Every kept element is cloned so the record stays usable after the source JsonDocument is
        // disposed.
        return new CblLicense(jti, seq, iat, nbf, exp, kind, issC, b, term, lim, hw, p.Clone());
    }

    /// <summary>
    /// A missing or non-string claim becomes "" rather than null, so the verifier's Jti.Length == 0
    /// check catches it.
    /// </summary>
    private static string Str(JsonElement o, string n) => o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
    private static string? OptStr(JsonElement o, string n) => o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// A missing, non-numeric or out-of-Int64 value becomes 0. The verifier rejects 0 for seq, iat
    /// and nbf.
    /// </summary>
    private static long Long(JsonElement o, string n) => o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var x) ? x : 0;
    /// <summary>
    /// A missing block is default(JsonElement), whose ValueKind is Undefined, so the verifier's
    /// Object checks reject it.
    /// </summary>
    private static JsonElement Obj(JsonElement o, string n) => o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Object ? v.Clone() : default;
}

/// <summary>A signed-response envelope. Numeric claims are held as typed values; the
/// response data is kept as raw JSON in <see cref="Data"/>.</summary>
public sealed record CbpEnvelope(
    int V, string Iss, long Iat, string Nonce, string Req, string? Idem, string Op, string Result,
    string InstallId, string? LicenseJws, JsonElement Data,
    int KeyringSeq, long? NextCheckin, long ServerTime);

/// <summary>Outcome of checking one signed response: its status, the envelope if any,
/// an optional reason, and whether the keyring is stale.</summary>
public sealed record CbpVerdict(CbpStatus Status, CbpEnvelope? Envelope, string? Reason, bool KeyringStale)
{
    public bool IsOk => Status == CbpStatus.Ok;
}
