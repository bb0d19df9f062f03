using System.Text.Json;

namespace CyroTo.Core.Licensing;

/// <summary>Статус лицензии в машинном и человеческом виде.</summary>
public enum LicenseStatus
{
    Active,
    Grace,
    Expired,
    Revoked,
    /// <summary>Локальное состояние оператора (LICENSE.md §15): материал верен, лицензия приостановлена; не общесетевой запрет.</summary>
    Suspended,
}

/// <summary>
/// Состояние лицензии — выход LicenseService, одна строчка статуса во всех UI (LICENSE.md §10
/// «одна машина состояний»). Native, Electron и Web показывают ровно это: Tier &lt;name&gt; · до
/// &lt;date&gt; · &lt;marker&gt;; Tier — тариф текущего терма (СТАРТ только у анонимов/без терма).
/// </summary>
public sealed record LicenseState(
  string Tier,
  LicenseStatus Status,
  string Kind,
  long? UntilUnix,
  bool AutoRenew,
  bool Online,
  string? Reason)
{
    /// <summary>
    /// This is the fallback for no license, an unverifiable or suppressed cache, and a term-less
    /// license.
    /// </summary>
    public static readonly LicenseState Start = new("start", LicenseStatus.Active, KindAnon, null, false, false, null);

    /// <summary>Токен состояния для oob и UI (LICENSE.md §5).</summary>
    public string StatusToken => Status switch
    {
        LicenseStatus.Active => "active",
        LicenseStatus.Grace => "grace",
        LicenseStatus.Expired => "expired",
        LicenseStatus.Revoked => "revoked",
        LicenseStatus.Suspended => "suspended",
        _ => "active",
    };

    /// <summary>Дата «до» строкой; «-», если бессрочно и без until (пустой START).</summary>
    public string UntilText =>
      UntilUnix is { } u ? DateTimeOffset.FromUnixTimeSeconds(u).UtcDateTime.ToString(Iso, System.Globalization.CultureInfo.InvariantCulture) : "-";

    /// <summary>Маркер пролонгации: auto | manual | «-».</summary>
    public string RenewText => AutoRenew ? "auto" : (UntilUnix is not null ? "manual" : "-");

    /// <summary>Возвращает копию с актуализированной онлайн-меткой.</summary>
    public LicenseState WithOnline(bool online) => this with { Online = online };

    /// <summary>Состояние из проверенной лицензии на момент now.</summary>
    public static LicenseState FromLicense(CblLicense lic, DateTimeOffset now, bool online)
    {
        var kind = string.IsNullOrEmpty(lic.Kind) ? KindAnon : lic.Kind;
        // A term-less license keeps the Start tier but reports its own kind.
        if (!lic.HasTerm) return Start with { Kind = kind, Online = online };
        var term = lic.Term!.Value;
        var tier = OptStr(term, "tier") ?? "start";
        // The end date is taken from term.until, then term.paidUntil, then the license Exp.
        var until = OptLong(term, "until") ?? OptLong(term, "paidUntil") ?? lic.Exp;
        var auto = term.TryGetProperty("auto", out var a) && a.ValueKind == JsonValueKind.True;
        // Missing grace values count as 0. With both at 0, the status turns Expired exactly at
        // Exp.
        var graceSoft = ChkLong(lic.Payload, "grace_soft");
        var graceHard = ChkLong(lic.Payload, "grace_hard");
        var nowUnix = now.ToUnixTimeSeconds();
        // nbf is strict, while iat allows 300 s of skew. With iat 10000, now 9700 passes and 9699
        // does not.
        if (nowUnix < lic.Nbf || nowUnix < lic.Iat - 300)
            return Start with { Kind = kind, Online = online, Reason = "not-yet-valid" };
        // Example: Exp 1000, grace_soft 100 and grace_hard 200 give Active below 1000, Grace for
        // 1000–1299 and Expired from 1300.
        var status = nowUnix < lic.Exp ? LicenseStatus.Active
            : nowUnix < lic.Exp + graceSoft + graceHard ? LicenseStatus.Grace
            : LicenseStatus.Expired;
        return new LicenseState(tier, status, kind, until, auto, online, status == LicenseStatus.Expired ? "trial-over" : null);
    }

    /// <summary>Копия в локально приостановленном состоянии; истёкшие, отозванные и START не меняются.</summary>
    public LicenseState AsSuspended() =>
        Status is LicenseStatus.Expired or LicenseStatus.Revoked || Tier == "start"
            ? this
            : this with { Status = LicenseStatus.Suspended, Reason = "suspended" };

    /// <summary>Состояние отозванной лицензии.</summary>
    public static LicenseState Revoked(string kind = KindAnon, bool online = false) =>
        new("start", LicenseStatus.Revoked, kind, null, false, online, "revoked");

    /// <summary>Ключ уведомления: тариф и токен состояния.</summary>
    public string NoticeKey => Tier + "|" + StatusToken;

    /// <summary>Есть ли действующий терм (не START, активен, в грейсе или приостановлен).</summary>
    public bool HasTerm =>
        Tier != "start" && Status is LicenseStatus.Active or LicenseStatus.Grace or LicenseStatus.Suspended;

    /// <summary>Подставляет утраченный слой, если действующего терма нет.</summary>
    public LicenseState WithLostLayer(string tier, LicenseStatus status, long? until) =>
        HasTerm
            ? this
            : this with
            {
                Tier = tier,
                Status = status,
                UntilUnix = until,
                AutoRenew = false,
                Reason = status == LicenseStatus.Revoked ? "revoked" : "trial-over",
            };

    static string? OptStr(JsonElement o, string n) =>
        o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    static long? OptLong(JsonElement o, string n) =>
        o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var x) ? x : null;

    static long ChkLong(JsonElement doc, string n) =>
        doc.TryGetProperty("chk", out var chk) && chk.ValueKind == JsonValueKind.Object &&
        chk.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var x) ? x : 0;

    const string KindAnon = "anon";
    const string Iso = "yyyy-MM-dd";
}
