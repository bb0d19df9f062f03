/*
 * Runs the client side of a license protocol and also defines the exception thrown when an
 * entitlement decision denies a module. LicenseClient signs each POST with the device key and
 * sends it through the transport. It checks each response with CbpReader against LicenseTrust and
 * turns the result into a LicenseCall or an AccountCall. A clock offset and the last verified
 * server time are shared by all calls: SyncTimeAsync and PostEnvelopeAsync write them, and NowUnix
 * reads the offset to timestamp requests. Enrollment and checkin send a hardware vector built with
 * the state key, and any returned license is checked by LicenseVerifier.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CyroTo.Core.Hal;
using CyroTo.Core.Hw;

namespace CyroTo.Core.Licensing;

/// <summary>
/// One completed license request.
/// </summary>
public sealed record LicenseCall(
    bool Reachable,
    string Result,
    LicenseState? License,
    CblLicense? Cbl,
    JsonElement Data,
    long? ServerTime,
    string? LicenseJws = null)
{
    /// <summary>
    /// The failure reason goes into Result, and every other field is null or default, so Data has
    /// ValueKind Undefined.
    /// </summary>
    public static LicenseCall Unreachable(string reason) =>
        new(false, reason, null, null, default, null, null);
}

/// <summary>Account-level calls that do not verify against a license key.</summary>
public sealed record AccountCall(bool Reachable, string Result, JsonElement Data)
{
    /// <summary>
    /// Data stays default (Undefined), so Str and Num on an unreachable call return null.
    /// </summary>
    public static AccountCall Unreachable(string reason) => new(false, reason, default);

    /// <summary>
    /// Returns null when Data is not an object, which includes an unreachable call, when the
    /// property is missing, or when it is not a string.
    /// </summary>
    public string? Str(string name) =>
        Data.ValueKind == JsonValueKind.Object &&
        Data.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// Also returns null for numbers that TryGetInt64 rejects, such as fractions or values outside
    /// the Int64 range.
    /// </summary>
    public long? Num(string name) =>
        Data.ValueKind == JsonValueKind.Object &&
        Data.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number &&
        v.TryGetInt64(out var n)
            ? n : null;
}

/// <summary>
/// Client-side license protocol: verifies server envelopes against the
/// trusted keyring, corrects clock offset with /v1/time, and refreshes the
/// keys when a verdict reports the keyring as stale.
/// </summary>
public sealed class LicenseClient
{
    private readonly ILicenseTransport _transport;
    private readonly IDeviceKeyStore _key;
    private readonly LicenseTrust _trust;
    /// <summary>
    /// The constructor stores a copy made with ToArray, so later changes to the caller's array do
    /// not reach this client.
    /// </summary>
    private readonly byte[] _stateKey;
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Seconds added to the local clock to estimate server time. It is written with
    /// Interlocked.Exchange and read with Interlocked.Read.
    /// </summary>
    private long _offset;
    /// <summary>
    /// Incremented on every accepted server time, so a reader can detect a new observation even
    /// when the time value repeats.
    /// </summary>
    private long _timeRevision;
    private long _verifiedServerTime;
    private readonly object _timeLock = new();

    /// <summary>
    /// Both values are read under one lock so the revision and time always match.
    /// </summary>
    internal (long Rev, long Unix) VerifiedTime
    {
        get { lock (_timeLock) return (_timeRevision, _verifiedServerTime); }
    }

    private void RememberTime(long unix)
    {
        // Zero, negative or out-of-range times are ignored. 253402300799 is the Unix second of
        // DateTimeOffset.MaxValue, so any accepted value can be converted back.
        if (unix <= 0 || unix > 253402300799L) return;
        lock (_timeLock)
        {
            _verifiedServerTime = unix;
            _timeRevision++;
        }
    }

    public LicenseClient(ILicenseTransport transport, IDeviceKeyStore key, LicenseTrust trust,
                         byte[] stateKey, Func<DateTimeOffset>? clock = null)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _key = key ?? throw new ArgumentNullException(nameof(key));
        _trust = trust ?? throw new ArgumentNullException(nameof(trust));
        _stateKey = (stateKey ?? throw new ArgumentNullException(nameof(stateKey))).ToArray();
        // Without an injected clock, the client uses UtcNow.
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public long ClockOffsetSeconds => Interlocked.Read(ref _offset);

    /// <summary>
    /// For example, a local clock of 1000 with an offset of 25 yields 1025.
    /// </summary>
    private long NowUnix() => _clock().ToUnixTimeSeconds() + Interlocked.Read(ref _offset);

    public async Task<bool> RefreshKeysAsync(CancellationToken ct = default)
    {
        var result = await _transport.SendAsync(HttpMethod.Get, "/v1/keys",
            Array.Empty<byte>(), null, ct);
        // A missing or non-JOSE response leaves the keyring untouched.
        if (result == null || !result.IsJose) return false;
        return _trust.UpdateKeyring(result.BodyText);
    }

    /// <summary>
    /// /v1/time is an unauthenticated endpoint, so the response is verified
    /// with the pinned license roots and bound to this request's nonce before
    /// it can move the licensing offset.
    /// </summary>
    public async Task<long?> SyncTimeAsync(CancellationToken ct = default)
    {
        var nonce = RequestSigner.NewToken();
        var result = await _transport.SendAsync(HttpMethod.Get,
            "/v1/time?n=" + nonce, Array.Empty<byte>(), null, ct);
        if (result == null || !result.IsJose) return null;
        try
        {
            // A failed verification throws JwsException, which the catch below turns into null
            // without changing the offset.
            var jws = Jws.Verify(result.BodyText, "cbt", _trust.ResolveSig, 16384);
            var payload = jws.Payload;
            if (Str(payload, "iss") != "cb-lic" ||
                Str(payload, "n") != nonce) return null;
            var serverTime = Long(payload, "server_time");
            // Uses the same range check as RememberTime, so a rejected time never moves the
            // offset.
            if (serverTime is not (> 0 and <= 253402300799L)) return null;
            // The offset is server time minus local time. For example, server 5100 and local 5000
            // give an offset of 100.
            Interlocked.Exchange(ref _offset, serverTime.Value - _clock().ToUnixTimeSeconds());
            RememberTime(serverTime.Value);
            return serverTime;
        }
        catch (JwsException) { return null; }
    }

    public Task<LicenseCall> EnrollAsync(EnrollInput input, string? idempotencyKey = null,
        IReadOnlyDictionary<string, object>? meta = null, CancellationToken ct = default)
    {
        // The hardware parts and parts file are derived from the components and the state key, and
        // the same key is sent in clear below.
        var (parts, partsFile) = HwVector.Build(input.Hw, _stateKey);
        var body = new Dictionary<string, object>
        {
            ["pubkey_spki"] = Base64Url.Encode(_key.PublicSpkiDer),
            ["hw"] = new Dictionary<string, object>
            {
                ["v"] = "hw1", ["kdf"] = "state.key/v1",
                ["rule"] = "hw1/anchorA", ["parts"] = parts,
            },
            ["parts_file"] = partsFile,
            ["state_key"] = Base64Url.Encode(_stateKey),
            ["eula"] = new
            {
                v = input.EulaVer, pv = input.EulaPrivacyVer,
                at = NowUnix(), how = "user",
            },
            ["v_max"] = 1,
            ["host"] = new
            {
                os = input.HostOs, os_ver = input.HostOsVersion,
                drv = input.DriverVersion,
            },
        };
        if (meta != null) body["meta"] = meta;
        // A new idempotency token is generated when the caller supplies none, and input.Hw is
        // passed on so the returned license is verified against this hardware.
        return PostVerifyAsync("/v1/install/enroll", body, idempotencyKey ?? RequestSigner.NewToken(),
            input.Hw, ct);
    }

    public Task<LicenseCall> CheckinAsync(string jti, long seq,
        HwComponents? hw = null, IReadOnlyDictionary<string, object>? meta = null,
        CancellationToken ct = default)
    {
        var body = new Dictionary<string, object>
        {
            ["jti"] = jti, ["seq"] = seq, ["v_max"] = 1,
        };
        // Hardware is sent only when given. A null hw also reaches license verification unchanged.
        if (hw != null)
        {
            var (parts, partsFile) = HwVector.Build(hw, _stateKey);
            body["hw"] = new Dictionary<string, object> { ["parts"] = parts };
            body["parts_file"] = partsFile;
        }
        if (meta != null) body["meta"] = meta;
        return PostVerifyAsync("/v1/license/checkin", body, null, hw, ct);
    }

    // ---- account link (/v1/auth/device + /v1/license/link) ----------------

    public Task<AccountCall> StartDeviceLinkAsync(CancellationToken ct = default) =>
        AccountCallAsync("/v1/auth/device", new Dictionary<string, object>
        {
            ["scope"] = "license.link",
        }, RequestSigner.NewToken(), ct);

    /// <summary>
    /// Polling uses no idempotency key, unlike starting and linking.
    /// </summary>
    public Task<AccountCall> PollDeviceTokenAsync(string deviceCode, CancellationToken ct = default) =>
        AccountCallAsync("/v1/auth/device/token",
            new Dictionary<string, object> { ["device_code"] = deviceCode }, null, ct);

    public Task<AccountCall> LinkAsync(string accountToken, CancellationToken ct = default) =>
        AccountCallAsync("/v1/license/link",
            new Dictionary<string, object> { ["account_token"] = accountToken },
            RequestSigner.NewToken(), ct);

    private async Task<AccountCall> AccountCallAsync(
        string path, Dictionary<string, object> body, string? idemKey, CancellationToken ct)
    {
        (CbpEnvelope? env, string why) = await PostEnvelopeAsync(path, body, idemKey, ct);
        // A null envelope means a transport or verification failure. Otherwise the server's result
        // and data are passed through unchanged.
        return env == null
            ? AccountCall.Unreachable(why)
            : new AccountCall(true, env.Result, env.Data);
    }

    private async Task<LicenseCall> PostVerifyAsync(string path,
        Dictionary<string, object> body, string? idemKey, HwComponents? hardware,
        CancellationToken ct)
    {
        (CbpEnvelope? env, string why) = await PostEnvelopeAsync(path, body, idemKey, ct);
        // The reason comes from PostEnvelopeAsync, for example "network" or a verify reason.
        if (env == null) return LicenseCall.Unreachable(why);

        CblLicense? cbl = null;
        if (env.LicenseJws != null)
        {
            // A license that fails local verification makes the whole call unreachable with
            // "bad-license", even though the server answered.
            try { cbl = VerifyStoredLicense(env.LicenseJws, hardware); }
            catch (JwsException) { return LicenseCall.Unreachable("bad-license"); }
        }

        // Falls back to "anon" when there is no license or its kind is empty.
        var kind = cbl?.Kind is { Length: > 0 } k ? k : "anon";
        var now = DateTimeOffset.FromUnixTimeSeconds(NowUnix());
        // "revoked" and "expired" build a state without needing a license. "suspended" and every
        // other result need a verified license, and yield a null state without one.
        LicenseState? state = env.Result switch
        {
            "revoked" => LicenseState.Revoked(kind, true),
            "expired" => new LicenseState(
                "start", LicenseStatus.Expired, kind, null, false, true,
                "trial-over"),
            "suspended" => cbl == null
                ? null
                : LicenseState.FromLicense(cbl, now, true).AsSuspended(),
            _ => cbl == null ? null : LicenseState.FromLicense(cbl, now, true),
        };
        // The raw license JWS is kept alongside the parsed license.
        return new LicenseCall(true, env.Result, state, cbl, env.Data, env.ServerTime,
            env.LicenseJws);
    }

    internal CblLicense VerifyStoredLicense(string jws, HwComponents? hardware) =>
        LicenseVerifier.Verify(jws, _trust, _key.InstallId, hardware, _stateKey);

    /// <summary>
    /// Passes the state key so the storage can check its clock record.
    /// </summary>
    internal long ObserveClock(LocalLicenseStorage storage, long candidate,
        long? serverTime)
        => storage.ObserveClock(candidate, serverTime, _stateKey);

    /// <summary>
    /// Signed POST with one automatic retry on clock skew (after correcting
    /// the offset); the keyring is refreshed when the verdict marks it stale.
    /// </summary>
    private async Task<(CbpEnvelope? Env, string Reason)> PostEnvelopeAsync(string path,
        Dictionary<string, object> body, string? idemKey, CancellationToken ct)
    {
        // The body is serialized once, so both attempts sign, send and check identical bytes.
        byte[] bodyBytes = JsonSerializer.SerializeToUtf8Bytes(body);
        // A second pass happens only after a clock_skew result.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            // Each attempt gets a new nonce and a timestamp, and on retry the timestamp already
            // includes the corrected offset.
            string nonce = RequestSigner.NewToken();
            long ts = NowUnix();
            var headers = RequestSigner.Sign(_key, "POST", "api.cyroto.example", path,
                bodyBytes, ts, nonce, idemKey, _trust.LicKids);
            var result = await _transport.SendAsync(HttpMethod.Post, path, bodyBytes,
                headers, ct);
            if (result == null || !result.IsJose)
                return (null, "network");
            // The reader gets this attempt's nonce and body so it can bind the response to the
            // request.
            var verdict = CbpReader.Read(result.BodyText, nonce, bodyBytes, _trust,
                _trust.KeyringSeq);
            if (!verdict.IsOk)
                return (null, verdict.Reason ?? "verify");
            var env = verdict.Envelope!;
            // The server time is recorded even when the result is clock_skew.
            RememberTime(env.ServerTime);
            // The outcome of the refresh is ignored, because this envelope has already been
            // accepted.
            if (verdict.KeyringStale)
                await RefreshKeysAsync(ct);
            if (env.Result == "clock_skew")
            {
                // Resets the offset from the signed server time, then retries with a new
                // timestamp.
                Interlocked.Exchange(ref _offset, env.ServerTime - _clock().ToUnixTimeSeconds());
                continue;
            }
            return (env, env.Result);
        }
        // Reached only when both attempts returned clock_skew.
        return (null, "clock");
    }

    // Payload access for verified JWS payloads.
    private static string? Str(JsonElement o, string n) =>
        o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// Returns null for missing, non-numeric or non-integral values.
    /// </summary>
    private static long? Long(JsonElement o, string n) =>
        o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number &&
        v.TryGetInt64(out var l) ? l : null;
}

/// <summary>
/// Thrown when the entitlement decision denies the connected module's form
/// factor.
/// </summary>
public sealed class LicenseDeniedException : Exception
{
    /// <summary>
    /// The denial category taken from the entitlement decision.
    /// </summary>
    public EntitlementDenial Denial { get; }
    public TransceiverKind Kind { get; }
    public string ReasonToken { get; }

    /// <summary>
    /// The message depends only on whether the denial is Blank.
    /// </summary>
    public LicenseDeniedException(EntitlementDenial denial, TransceiverKind kind, string reasonToken)
        : base(denial == EntitlementDenial.Blank
            ? "blank module requires Trial or subscription"
            : "form factor requires Trial or subscription")
    {
        Denial = denial;
        Kind = kind;
        // A null or empty token becomes "formfactor", so ReasonToken is never empty.
        ReasonToken = string.IsNullOrEmpty(reasonToken) ? "formfactor" : reasonToken;
    }

    /// <summary>
    /// A null decision reason defaults to "formfactor" before the constructor applies the same
    /// rule.
    /// </summary>
    public static LicenseDeniedException From(EntitlementDecision decision, TransceiverKind kind) =>
        new(decision.Denial, kind, decision.Reason ?? "formfactor");
}

/// <summary>
/// A named counter quota.
/// </summary>
public sealed record CloudLimit(string Key, long Count, string Per);
