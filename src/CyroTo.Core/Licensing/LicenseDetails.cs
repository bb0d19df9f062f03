/*
 * Builds a read-only license snapshot for the UI from a stored CblLicense document and the time of
 * the last check-in. FromDocument reads the lim, chk, em, base, term and hw sections through three
 * lenient helpers, Str, Long and Strings. Each helper yields null or an empty list when a field is
 * missing or has the wrong JSON type, so a partial document still produces a snapshot. Kind falls
 * back to "anon" and the base tier to "start". The computed properties AllOpts and NextCheckinUnix
 * are derived from the stored fields each time they are read.
 */
namespace CyroTo.Core.Licensing;

using System.Linq;
using System.Text.Json;

/// <summary>Срез лицензии для UI — из сохранённого документа.
/// Поля, которых нет в документе, = «нет данных».</summary>
public sealed record LicenseDetails(
    string Jti,
    long Seq,
    long IssuedUnix,
    long ValidOfflineUntilUnix,
    string Kind,
    string? AccountEmail,
    string BaseTier,
    IReadOnlyList<string> BaseOpts,
    string? TermTier,
    long? TermFromUnix,
    long? TermUntilUnix,
    bool TermAutoRenew,
    IReadOnlyList<string> TermOpts,
    IReadOnlyDictionary<string, long> LocalLimits,
    IReadOnlyList<CloudLimit> CloudLimits,
    long CheckEverySeconds,
    string? HwQuality,
    long LastCheckinUnix)
{
    /// <summary>
    /// Base options come first, then term options, with duplicates removed by ordinal comparison
    /// and first-seen order kept; base [a,b] with term [b,c] gives [a,b,c].
    /// </summary>
    public IReadOnlyList<string> AllOpts => [.. BaseOpts.Concat(TermOpts).Distinct(StringComparer.Ordinal)];

    /// <summary>
    /// Null until both a check-in has happened and an interval is known; a last check-in of 1000
    /// with an interval of 3600 gives 4600.
    /// </summary>
    public long? NextCheckinUnix => LastCheckinUnix > 0 && CheckEverySeconds > 0
        ? LastCheckinUnix + CheckEverySeconds
        : null;

    /// <summary>payload/term/lim/chk/hw документа.</summary>
    public static LicenseDetails FromDocument(CblLicense cbl, long lastCheckinUnix)
    {
        var cloudLimits = new List<CloudLimit>();
        var localLimits = new Dictionary<string, long>(StringComparer.Ordinal);
        // A term counts only when it is a JSON object, and every term field below depends on this
        // flag.
        var hasTerm = cbl.Term is { ValueKind: JsonValueKind.Object };
        if (cbl.Lim is { ValueKind: JsonValueKind.Object } lim)
        {
            if (lim.TryGetProperty("local", out var localProp) && localProp.ValueKind == JsonValueKind.Object)
            {
                // The term segment is read after the base segment, so it overrides shared keys:
                // base devices=2 with term devices=5 stores 5. Without a term object, the term
                // limits are ignored.
                foreach (var part in hasTerm ? new[] { "base", "term" } : new[] { "base" })
                    if (localProp.TryGetProperty(part, out var segment) && segment.ValueKind == JsonValueKind.Object)
                        foreach (var kv in segment.EnumerateObject())
                        {
                            // Values that are strings, fractions such as 1.5, or numbers too large
                            // for Int64 are skipped silently.
                            if (kv.Value.ValueKind == JsonValueKind.Number && kv.Value.TryGetInt64(out var n))
                                localLimits[kv.Name] = n;
                        }
            }
            // A cloud entry is kept only when it is an object whose "n" is an integer; a missing
            // "per" becomes an empty string.
            if (lim.TryGetProperty("cloud", out var cloud) && cloud.ValueKind == JsonValueKind.Object)
                foreach (var kv in cloud.EnumerateObject())
                    if (kv.Value.ValueKind == JsonValueKind.Object
                        && kv.Value.TryGetProperty("n", out var n)
                        && n.TryGetInt64(out var nv))
                        cloudLimits.Add(new CloudLimit(kv.Name, nv, Str(kv.Value, "per") ?? ""));
        }
        // Stays 0 when chk.every is absent or not an integer, and 0 makes NextCheckinUnix null.
        long checkEverySeconds = 0;
        if (cbl.Payload.TryGetProperty("chk", out var chk) && chk.ValueKind == JsonValueKind.Object
            && chk.TryGetProperty("every", out var ev) && ev.TryGetInt64(out var every))
            checkEverySeconds = every;
        // The term end falls back from "until" to "paidUntil". Auto-renew is true only for a
        // literal JSON true.
        return new LicenseDetails(
            cbl.Jti, cbl.Seq, cbl.Iat, cbl.Exp,
            string.IsNullOrEmpty(cbl.Kind) ? "anon" : cbl.Kind,
            AccountEmail: Str(cbl.Payload, "em"),
            BaseTier: Str(cbl.Base, "tier") ?? "start",
            BaseOpts: Strings(cbl.Base, "opts"),
            hasTerm ? Str(cbl.Term!.Value, "tier") : null,
            TermFromUnix: hasTerm ? Long(cbl.Term!.Value, "from") : null,
            TermUntilUnix: hasTerm ? Long(cbl.Term!.Value, "until") ?? Long(cbl.Term!.Value, "paidUntil") : null,
            TermAutoRenew: hasTerm && cbl.Term!.Value.TryGetProperty("auto", out var auto) && auto.ValueKind == JsonValueKind.True,
            TermOpts: hasTerm ? Strings(cbl.Term!.Value, "opts") : [],
            LocalLimits: localLimits,
            CloudLimits: cloudLimits,
            CheckEverySeconds: checkEverySeconds,
            HwQuality: cbl.Hw is { ValueKind: JsonValueKind.Object } ? Str(cbl.Hw, "quality") : null,
            LastCheckinUnix: lastCheckinUnix);
    }

    static string? Str(JsonElement o, string n) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Returns null for non-integers and for values outside the Int64 range, as well as for missing
    /// fields.
    /// </summary>
    static long? Long(JsonElement o, string n) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var x) ? x : null;

    static IReadOnlyList<string> Strings(JsonElement o, string n)
    {
        if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(n, out var a) || a.ValueKind != JsonValueKind.Array)
            return [];
        // Non-string array items are dropped rather than failing the whole list.
        return [.. a.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!)];
    }
}
