using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using CyroTo.Core.Hw;
using CyroTo.Core.Sys;

namespace CyroTo.Core.Licensing;

public sealed record EnrollInput(HwComponents Hw, string EulaVer, string EulaPrivacyVer, string HostOs,
	string HostOsVersion, string DriverVersion);

/// <summary>
/// Drives enroll and checkin, persists the result and reports every outcome through onState. Public
/// entry points serialize on _cycle.
/// </summary>
public sealed class LicenseAgent
{
	private readonly LicenseClient _client;
	private readonly LocalLicenseStorage _storage;
	private readonly LicenseTrust _trust;
	private readonly Func<EnrollInput> _input;
	private readonly Action<LicenseState> _onState;
	private readonly Action<Exception>? _onError;
	private readonly Func<IReadOnlyDictionary<string, object>?>? _meta;

	// Time source: an anchor captured once under the lock, then the monotonic clock
	// extrapolates it, so a steady clock keeps advancing while the wall clock is
	// fixed. A wall-clock jump moves the anchor but never the monotonic counter,
	// so sequential readings never regress. ClockOffsetSeconds is added once here;
	// the trust gate and every reading see the same corrected instant.
	private readonly object _clockLock = new();
	/// <summary>
	/// Holds the VerifiedTime revision last adopted as the anchor. A higher revision replaces the
	/// anchor outright.
	/// </summary>
	private long _timeRevision;
	private long _anchorUnix;
	private TimeSpan _anchorTick;
	private bool _online;

	private readonly Func<DateTimeOffset> _clock;
	private readonly Func<TimeSpan> _monotonic;

	public LicenseAgent(
		LicenseClient client, LocalLicenseStorage storage, LicenseTrust trust,
		Func<EnrollInput> input, Action<LicenseState> onState,
		Func<DateTimeOffset>? clock = null, Action<Exception>? onError = null,
		Func<IReadOnlyDictionary<string, object>?>? meta = null,
		Func<TimeSpan>? monotonic = null)
	{
		_client = client ?? throw new ArgumentNullException(nameof(client));
		_storage = storage ?? throw new ArgumentNullException(nameof(storage));
		_trust = trust ?? throw new ArgumentNullException(nameof(trust));
		_input = input ?? throw new ArgumentNullException(nameof(input));
		_onState = onState ?? throw new ArgumentNullException(nameof(onState));
		_onError = onError;
		_clock = clock ?? (() => DateTimeOffset.UtcNow);
		// Captured once, so the default monotonic source measures elapsed time since construction.
		var started = Stopwatch.GetTimestamp();
		_monotonic = monotonic ?? (() => Stopwatch.GetElapsedTime(started));
		_meta = meta;
		AccountLinker = new AccountLinker(client, null);
	}

	public AccountLinker AccountLinker { get; }

	// Serializes whole checkin cycles: the nonce is claimed per attempt, so two
	// concurrent calls would burn each other's claim.
	private readonly SemaphoreSlim _cycle = new(1, 1);

	public async Task<LicenseState> RunOnceAsync(CancellationToken ct = default)
	{
		await _cycle.WaitAsync(ct);
		try {
			return await RunOnceCoreAsync(ct);
		} finally {
			_cycle.Release();
		}
	}

	private async Task<LicenseState> RunOnceCoreAsync(CancellationToken ct)
	{
		// Suppression, set by DeleteAsync, returns Start before any network call. Only
		// RequestAsync clears it.
		var rec = _storage.LoadOrInitRecord();
		if (rec.Suppressed) {
			_onState(LicenseState.Start);
			return LicenseState.Start;
		}

		await _client.RefreshKeysAsync(ct);
		await _client.SyncTimeAsync(ct);
		var metaMap = _meta?.Invoke();
		var metaHash = metaMap is null ? null : SystemMetrics.Fingerprint(metaMap);
		// Metadata goes out on enroll, or when its fingerprint differs from the stored one. Its
		// hash is stored only after a reachable call.
		var sendMeta = metaMap is not null && (string.IsNullOrEmpty(rec.Jti) || metaHash != rec.MetaHash)
			? metaMap
			: null;
		// A cached license (jti non-null) always checks in, carries the fresh bundle
		// on the request, and rewrites its cache from the signed echo (design:
		// checkin is the metadata update path). Only license-less enrolls.
		LicenseCall call;
		if (string.IsNullOrEmpty(rec.Jti)) {
			call = await _client.EnrollAsync(_input(), rec.EnrollIdem, sendMeta, ct);
		} else {
			call = await _client.CheckinAsync(rec.Jti, rec.Seq, _input().Hw, sendMeta, ct);
		}

		// same-jti backward-sequence response: server sane-with-lost-DB
		if (call.Cbl is { } seqDoc && seqDoc.Jti == rec.Jti && seqDoc.Seq < rec.Seq) {
			// A same-jti, lower-seq response is treated as unreachable, so nothing is saved and
			// the cached license keeps being reported.
			call = LicenseCall.Unreachable("license-sequence");
		}

		// Reflects only the latest cycle. CurrentState reports it.
		_online = call.Reachable;
		if (!call.Reachable) {
			// The offline path writes nothing, so LastCheckinUtc and the lost layer stay as
			// stored.
			var offState = StoredState(rec);
			_onState(offState);
			return offState;
		}

		// an empty checkin echo carries no license — keep the cached one,
		// only the checkin time moves
		var updated = call.Cbl is null
			? rec with { LastCheckinUtc = _clock().ToUnixTimeSeconds() }
			: rec with {
				Jws = call.LicenseJws, Jti = call.Cbl.Jti, Seq = call.Cbl.Seq,
				LastCheckinUtc = _clock().ToUnixTimeSeconds()
			};
		if (sendMeta is not null && metaHash is not null) {
			updated = updated with { MetaHash = metaHash };
		}

		// Rewritten on every reachable cycle, so a later result other than "suspended" clears the
		// flag.
		var suspended = call.Result == "suspended";
		updated = updated with { ServerSuspended = suspended };
		// This reads rec, the record from before the call, to recover the term being lost. It must
		// run before SaveRecord.
		updated = RememberLostLayer(updated, rec, call);
		_storage.SaveRecord(updated);
		// A revoked or expired result prefers the server-rendered state. Without one, the stored
		// document decides.
		LicenseState state = call.Result is "revoked" or "expired"
			? call.License ?? StoredState(updated).WithOnline(true) // server-rendered refusal/term-lost doc; else fail closed
			: StoredState(updated).WithOnline(true);
		if (suspended) {
			state = state.AsSuspended(); // overlays the preserved product state
		}

		state = WithLost(state, updated);
		_onState(state);
		return state;
	}

	public async Task<LicenseState> DeleteAsync(CancellationToken ct = default)
	{
		// Other record fields, such as EnrollIdem and MetaHash, survive the delete.
		await _cycle.WaitAsync(ct);
		try {
			var rec = _storage.LoadOrInitRecord();
			_storage.SaveRecord(rec with {
				Jws = null, Jti = null, Seq = 0, Suppressed = true,
				LostTier = null, LostStatus = null, LostUntil = null
			});
			_onState(LicenseState.Start);
			return LicenseState.Start;
		} finally {
			_cycle.Release();
		}
	}

	public async Task<LicenseState> RequestAsync(CancellationToken ct = default)
	{
		await _cycle.WaitAsync(ct);
		try {
			var rec = _storage.LoadOrInitRecord();
			// The core is called directly because _cycle is already held and SemaphoreSlim is not
			// reentrant. Going through RunOnceAsync would wait forever.
			if (rec.Suppressed) {
				_storage.SaveRecord(rec with { Suppressed = false });
			}

			return await RunOnceCoreAsync(ct);
		} finally {
			_cycle.Release();
		}
	}

	public async Task RunLoopAsync(TimeSpan interval, CancellationToken ct)
	{
		// Non-cancellation errors are reported and the loop retries after the interval.
		// Cancellation in either the cycle or the delay ends the loop.
		while (!ct.IsCancellationRequested) {
			try {
				await RunOnceAsync(ct);
			} catch (OperationCanceledException) {
				break;
			} catch (Exception ex) {
				_onError?.Invoke(ex);
			}

			try {
				await Task.Delay(interval, ct);
			} catch (OperationCanceledException) {
				break;
			}
		}
	}

	/// <summary>Signature-verified details of the stored license (queue PK,
	/// tier/region for the info screen). Null if nothing stored or unverifiable.</summary>
	public LicenseDetails? Describe()
	{
		var rec = _storage.LoadOrInitRecord();
		if (rec.Jws is null || rec.Suppressed) {
			return null;
		}

		try {
			return LicenseDetails.FromDocument(
				_client.VerifyStoredLicense(rec.Jws, _input().Hw), rec.LastCheckinUtc);
		} catch (JwsException) {
			return null;
		}
	}

	private LicenseState StoredState(LicenseRecord rec)
	{
		var doc = StoredDocument(rec);
		if (doc is null) {
			return WithLost(LicenseState.Start, rec);
		}

		var state = LicenseState.FromLicense(doc, TrustedNow(doc), false);
		return WithLost(rec.ServerSuspended ? state.AsSuspended() : state, rec);
	}

	private CblLicense? StoredDocument(LicenseRecord rec)
	{
		if (rec.Jws is null) {
			return null;
		}

		try {
			var doc = _client.VerifyStoredLicense(rec.Jws, _input().Hw);
			// A stored document with a lower seq than the recorded Seq for the same jti counts as
			// absent. This matches the check on responses.
			return doc.Jti == rec.Jti && doc.Seq < rec.Seq ? null : doc;
		} catch (JwsException) {
			return null;
		}
	}

	/// <summary>Adapter state for the current cache (no progression).
	/// Unverifiable/shadowed cache = genuine Start.</summary>
	public LicenseState CurrentState()
	{
		try {
			var rec = _storage.LoadOrInitRecord();
			return rec.Suppressed ? LicenseState.Start : StoredState(rec).WithOnline(_online);
		} catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException
			                             or TimeoutException) {
			_onError?.Invoke(ex);
			// Storage and crypto failures degrade to Start with a reason instead of throwing to
			// the UI.
			return LicenseState.Start with { Reason = "license-storage" };
		}
	}

	/// <summary>Monotone TRUSTED instant: the offset-corrected wall clock captured
	/// exactly once, raised to the durable high-water mark, and forbidden to exceed
	/// doc.iat by 400 days (clock-promotion guard). One value is handed to the gate
	/// and LicenseState.FromLicense, so due/grace/nearly/expiry and the anchor can
	/// all be evaluated at this exact moment. The lock makes the anchor
	/// read-modify-write atomic against concurrent readers.</summary>
	private DateTimeOffset TrustedNow(CblLicense doc)
	{
		lock (_clockLock) {
			var sample = _client.VerifiedTime; // (rev, unix)
			var newAnchor = sample.Rev > _timeRevision;
			var tick = _monotonic();
			var wall = _clock();
			var systemUnix = wall.ToUnixTimeSeconds() + _client.ClockOffsetSeconds;
			var extrapolated = _anchorUnix +
			                   (long)Math.Max(0, (tick - _anchorTick).TotalSeconds);
			// Example: systemUnix 1000 and an anchor of 900 set 50 s ago give extrapolated 950, so
			// current is 1000. The value is capped at Iat + 34,560,000 s (400 days).
			var current = Math.Min(Math.Max(systemUnix, extrapolated), doc.Iat + 400L * 86400);
			// ObserveClock() is the persistence-first commit; the returned mark (the
			// durable max) is what this process now trusts, so a concurrent discarded
			// observation can never pair an ahead DB mark with an ahead RAM anchor.
			var mark = _client.ObserveClock(_storage, current, newAnchor ? sample.Unix : null);
			if (newAnchor) {
				_timeRevision = sample.Rev;
				_anchorUnix = sample.Unix;
			} else {
				// Without a new server sample, the anchor only moves forward, to the larger of the
				// extrapolation and the durable mark.
				_anchorUnix = Math.Max(extrapolated, mark);
			}

			// The tick is reset on every call, so the next extrapolation measures from this
			// reading.
			_anchorTick = tick;
			// The result is never below systemUnix or the anchor. Its upper bound, 253402300799,
			// is the largest value FromUnixTimeSeconds accepts.
			return DateTimeOffset.FromUnixTimeSeconds(Math.Clamp(Math.Max(systemUnix, _anchorUnix), 1,
				253402300799));
		}
	}

	// revoked/expired terms are remembered per the design loss matrix; a returned
	// license that carries a term clears them.
	private LicenseRecord RememberLostLayer(LicenseRecord updated, LicenseRecord previous, LicenseCall call)
	{
		if (call.Result is "revoked" or "expired") {
			var lost = StoredDocument(previous);
			// Details come from the pre-call document. Tier and until fall back to the recorded
			// lost layer, so a repeated refusal keeps it.
			var details = lost is { HasTerm: true } ? LicenseDetails.FromDocument(lost, 0) : null;
			var tier = details?.TermTier ?? previous.LostTier;
			if (tier is null or "start") {
				return updated; // below-start has no lost layer to render
			}

			return updated with { LostTier = tier, LostStatus = call.Result, LostUntil = details?.TermUntilUnix ?? previous.LostUntil };
		}

		// Only a returned license with a term clears the lost layer. Any other result leaves it as
		// recorded.
		return call.License is { HasTerm: true }
			? updated with { LostTier = null, LostStatus = null, LostUntil = null }
			: updated;
	}

	private static LicenseState WithLost(LicenseState state, LicenseRecord rec)
	{
		// A suppressed record never shows a lost layer.
		if (rec.LostTier is not { } tier || rec.Suppressed) {
			return state;
		}

		// Any LostStatus other than "expired" renders as Revoked.
		var status = rec.LostStatus == "expired" ? LicenseStatus.Expired : LicenseStatus.Revoked;
		return state.WithLostLayer(tier, status, rec.LostUntil);
	}
}
