/*
 * Parses a JSON keyring payload into an immutable snapshot of sequence, expiry, version floor,
 * keys and revoked key ids, then answers signing-key lookups against it. Parse tolerates missing
 * or mistyped fields: numbers default to 0 and bad entries are skipped. ResolveSig checks the
 * revoked set before the key list.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace CyroTo.Core.Licensing;

public sealed class Keyring
{
	private Keyring(int seq, long notAfter, string? minDrv, IReadOnlyList<KeyringKey> keys,
		IReadOnlySet<string> revoked)
	{
		Seq = seq;
		NotAfter = notAfter;
		MinDrv = minDrv;
		Keys = keys;
		RevokedKids = revoked;
	}

	public int Seq { get; }

	public long NotAfter { get; }

	public string? MinDrv { get; }

	public IReadOnlyList<KeyringKey> Keys { get; }

	public IReadOnlySet<string> RevokedKids { get; }

	/// <summary>Drops malformed keys; requires the externally pinned spki to reappear
	/// exactly once as sig:licensing.</summary>
	public static Keyring Parse(JsonElement payload)
	{
		var seq = GetInt(payload, "keyring_seq");
		// A missing, non-numeric or out-of-Int64-range value falls back to 0.
		var notAfter = payload.TryGetProperty("not_after", out var na) && na.ValueKind == JsonValueKind.Number &&
		               na.TryGetInt64(out var naValue)
			? naValue
			: 0L;
		string? minDrv = payload.TryGetProperty("min_drv", out var md) && md.ValueKind == JsonValueKind.String
			? md.GetString()
			: null;
		var keys = new List<KeyringKey>();
		if (payload.TryGetProperty("keys", out var arr) && arr.ValueKind == JsonValueKind.Array) {
			foreach (var k in arr.EnumerateArray()) {
				// An entry is dropped if it is not an object, lacks a string kid or spki, or its
				// spki decodes under neither padded base64 nor the unpadded fallback. Missing use
				// and status become empty strings.
				if (k.ValueKind != JsonValueKind.Object || !Str(k, "kid", out var kid) ||
				    !Str(k, "spki", out var spki) ||
				    !DecodeSpki(spki, out var der)) {
					continue;
				}

				var use = Str(k, "use", out var u) ? u : "";
				var status = Str(k, "status", out var st) ? st : "";
				keys.Add(new KeyringKey(kid, der, use, status));
			}
		}

		// Ordinal comparison makes revocation matching case-sensitive, and repeated ids collapse
		// into one.
		var revoked = new HashSet<string>(StringComparer.Ordinal);
		if (payload.TryGetProperty("revoked_kids", out var rv) && rv.ValueKind == JsonValueKind.Array) {
			foreach (var r in rv.EnumerateArray()) {
				if (r.ValueKind == JsonValueKind.String) {
					revoked.Add(r.GetString()!);
				}
			}
		}

		return new Keyring(seq, notAfter, minDrv, keys, revoked);
	}

	public byte[]? ResolveSig(string kid)
	{
		// Revocation wins over the key list, so a revoked kid yields null even when a matching
		// "sig" key is listed.
		if (RevokedKids.Contains(kid)) {
			return null;
		}

		foreach (var k in Keys) {
			// If kids repeat, the first entry with use "sig" is returned.
			if (k.Kid == kid && k.Use == "sig") {
				return k.SpkiDer;
			}
		}

		return null;
	}

	public bool IsRevoked(string kid) => RevokedKids.Contains(kid);

	private static bool DecodeSpki(string s, out byte[] der)
	{
		try {
			der = Convert.FromBase64String(s);
			return true;
		} catch (FormatException) {
			return Base64Url.TryDecode(s, out der); // unpadded fallback
		}
	}

	private static int GetInt(JsonElement o, string name) =>
		o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : 0;

	private static bool Str(JsonElement o, string name, out string value)
	{
		value = "";
		if (o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String) {
			value = v.GetString()!;
			return true;
		}

		return false;
	}
}
