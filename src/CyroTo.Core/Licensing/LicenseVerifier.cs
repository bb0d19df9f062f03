/*
 * Checks a signed "cbl" license token and returns it parsed, or throws a JwsException carrying a
 * short fault code. Verify runs in a fixed order: signature and key lookup, payload schema and
 * lifetime, kind, term and grace fields, installation binding, then hardware binding.
 * MatchesHardware scores the licensed hardware fingerprints against ones built locally from the
 * machine's components and stateKey. Small helpers read typed JSON fields and return null when a
 * field is missing or has another type.
 */
using System.Text.Json;
using CyroTo.Core.Hw;

namespace CyroTo.Core.Licensing;

/// <summary>Проверитель лицензии (и офлайн-лицензии/продления): общая непробиваемая проверка обеих форм.</summary>
public static class LicenseVerifier
{
    /// <summary>Полная проверка JWS cbl: подпись, kid, payload/term/chk, привязка к установке и железу.</summary>
    public static CblLicense Verify(string jws, LicenseTrust trust, string installId, HwComponents hardware, ReadOnlySpan<byte> stateKey)
    {
        // Keys are found through trust.ResolveLic, so a kid revoked in the current keyring fails
        // here, before any payload check runs.
        var res = Jws.Verify(jws, "cbl", trust.ResolveLic, 16384);
        var p = res.Payload;
        if (p.ValueKind != JsonValueKind.Object || Number(p, "v") != 1 || Text(p, "iss") != "cb-lic")
            throw Fault("license-schema");
        var lic = CblLicense.Parse(p);
        // 34560000 seconds is 400 days, the longest allowed span from issue to expiry;
        // 253402300799 is the last second of year 9999 UTC.
        if (lic.Jti.Length == 0 || lic.Seq < 1 || lic.Iat <= 0 || lic.Nbf <= 0 || lic.Exp <= lic.Iat ||
            lic.Nbf >= lic.Exp || lic.Exp - lic.Iat > 34560000 || lic.Exp > 253402300799)
            throw Fault("license-schema");
        if (lic.Kind is not ("anon" or "account")) throw Fault("license-schema");
        if (lic.Base.ValueKind != JsonValueKind.Object || Text(lic.Base, "tier") != "start") throw Fault("license-schema");
        if (lic.Hw.ValueKind != JsonValueKind.Object || Text(lic.Hw, "v") != "hw1" ||
            Text(lic.Hw, "kdf") != "state.key/v1") throw Fault("license-schema");
        if (!p.TryGetProperty("cnf", out var cnf) || cnf.ValueKind != JsonValueKind.Object ||
            !cnf.TryGetProperty("iids", out var iids) || iids.ValueKind != JsonValueKind.Array) throw Fault("license-install-binding");
        var iidCount = iids.GetArrayLength();
        // The install list must hold one to four non-empty strings, and one of them must equal
        // installId exactly.
        if (iidCount < 1 || iidCount > 4 ||
            iids.EnumerateArray().Any(i => i.ValueKind != JsonValueKind.String || string.IsNullOrEmpty(i.GetString())) ||
            !iids.EnumerateArray().Any(i => i.GetString() == installId))
            throw Fault("license-install-binding");

        // A field set to JSON null counts as absent, so an anonymous license may carry "acc": null
        // but not an account value.
        if (lic.Kind == "anon" && (NonNull(p, "acc") || NonNull(p, "em") || NonNull(p, "seat") ||
            (lic.Term is { } zt && NonNull(zt, "rebinds"))))
            throw Fault("license-kind");

        if (lic.Term is { } term)
        {
            if (string.IsNullOrEmpty(Text(term, "tier"))) throw Fault("license-term-schema");
            foreach (var name in new[] { "from", "until", "paidUntil" })
            {
                // A non-integer date makes Number return null, which fails the range pattern, so
                // only whole positive seconds up to year 9999 pass.
                if (NonNull(term, name) && !(Number(term, name) is > 0 and <= 253402300799))
                    throw Fault("license-term-schema");
            }
        }
        if (p.TryGetProperty("chk", out var chk))
        {
            if (chk.ValueKind != JsonValueKind.Object) throw Fault("license-schema");
            foreach (var name in new[] { "grace_soft", "grace_hard" })
            {
                // Grace periods range from zero to 400 days; LicenseState.FromLicense adds both to
                // Exp to decide between Grace and Expired.
                if (NonNull(chk, name) && !(Number(chk, name) is >= 0 and <= 34560000))
                    throw Fault("license-schema");
            }
        }
        if (!lic.Hw.TryGetProperty("parts", out var parts) || parts.ValueKind != JsonValueKind.Object)
            throw Fault("license-hardware-schema");
        try
        {
            // An empty parts object means the license has no hardware binding; otherwise a null
            // hardware argument fails. A FormatException raised while building or comparing
            // fingerprints becomes a schema fault.
            if (parts.EnumerateObject().Any() &&
                (hardware is null || !MatchesHardware(parts, HwVector.Build(hardware, stateKey).file)))
                throw Fault("license-hardware-binding");
        }
        catch (FormatException) { throw Fault("license-hardware-schema"); }
        return lic;
    }

    static bool MatchesHardware(JsonElement licensed, IReadOnlyDictionary<string, object?> local)
    {
        // cpu and board_model weigh zero, so they are accepted but never change the score.
        var weights = new Dictionary<string, int>
        {
            ["plat"] = 4,
            ["sys_serial"] = 3,
            ["board"] = 3,
            ["disk"] = 3,
            ["os_id"] = 2,
            ["mac"] = 2,
            ["cpu"] = 0,
            ["board_model"] = 0,
        };
        var total = 0;
        var score = 0;
        var matched = new HashSet<string>();
        var seen = new HashSet<string>();
        foreach (var part in licensed.EnumerateObject())
        {
            // A repeated or unknown part name rejects the whole match.
            if (!seen.Add(part.Name) || !weights.TryGetValue(part.Name, out var weight)) return false;
            string[] values;
            if (part.Name == "mac" && part.Value.ValueKind == JsonValueKind.Array)
                values = part.Value.EnumerateArray().Select(v => v.ValueKind == JsonValueKind.String ? v.GetString()! : "")
                    .ToArray();
            else if (part.Name != "mac" && part.Value.ValueKind == JsonValueKind.String)
                values = new[] { part.Value.GetString()! };
            else return false;
            // Every value must be 22 base64url characters decoding to 16 bytes; only mac may list
            // several, up to four.
            if (values.Length is < 1 or > 4 || values.Any(v => v.Length != 22 ||
                Base64Url.Decode(v).Length != 16)) return false;
            // Parts the local machine cannot report are skipped and add nothing to total.
            if (!local.TryGetValue(part.Name, out var raw)) continue;
            total += weight;
            IEnumerable<string> localValues = raw is string s ? new[] { s } : (IEnumerable<string>)raw!;
            if (values.Intersect(localValues, StringComparer.Ordinal).Any())
            {
                score += weight;
                matched.Add(part.Name);
            }
        }
        // A platform match plus any one of serial, board or disk is enough on its own.
        if (matched.Contains("plat") && matched.Overlaps(new[] { "sys_serial", "board", "disk" }))
            return true;
        // Otherwise at least 8 weight must be comparable and 60% of it must match. Example: plat,
        // disk, os_id and mac give total 11; disk, os_id and mac matching gives 7, and 35 ≥ 33
        // passes.
        return total >= 8 && score * 5 >= total * 3;
    }

    static string? Text(JsonElement value, string name) =>
        value.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    static long? Number(JsonElement value, string name) =>
        value.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : null;
    static bool NonNull(JsonElement value, string name) => value.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null;

    static JwsException Fault(string code) => new(code, "Документ лицензии не прошёл проверку: " + code);
}
