/*
 * Checks the licensing rules: which operations EntitlementPolicy grants for a licence state and
 * transceiver kind, which error code Jws.Verify gives for each kind of bad token, and when
 * LicenseTrust adopts a root-signed keyring. Each test builds its own licence states and signs its
 * own tokens with disposable TestKey instances, so the tests share no state. The keyring test
 * relies on calls happening in order, because each accepted keyring raises the sequence that later
 * keyrings must exceed.
 */
using CyroTo.Core.Hal;
using CyroTo.Core.Licensing;

namespace CyroTo.Tests.Core;

public class LicensingRulesTests
{
    [Fact]
    public void Start_allows_sfp_and_refuses_other_form_factors_a_term_allows_all()
    {
        // The Start licence lets an SFP be written but refuses a QSFP write with the FormFactor
        // denial. Reading the identity of a QSFP still passes, so the refusal depends on the
        // operation as well as the kind.
        var start = LicenseState.Start;
        Assert.True(EntitlementPolicy.Evaluate(start, TransceiverKind.Sfp, ModuleOperation.Write).Allowed);
        var qsfp = EntitlementPolicy.Evaluate(start, TransceiverKind.Qsfp, ModuleOperation.Write);
        Assert.False(qsfp.Allowed);
        Assert.Equal(EntitlementDenial.FormFactor, qsfp.Denial);
        Assert.True(EntitlementPolicy.Evaluate(start, TransceiverKind.Qsfp, ModuleOperation.Identity).Allowed);

        // A term licence with status Active allows QSFP28 writes. The with-expressions show that
        // Grace still grants a read while Expired refuses it.
        var term = new LicenseState("pro", LicenseStatus.Active, "account", null, false, true, null);
        Assert.True(EntitlementPolicy.Evaluate(term, TransceiverKind.Qsfp28, ModuleOperation.Write).Allowed);
        Assert.True(EntitlementPolicy.Evaluate(term with { Status = LicenseStatus.Grace }, TransceiverKind.Qsfp, ModuleOperation.Read).Allowed);
        Assert.False(EntitlementPolicy.Evaluate(term with { Status = LicenseStatus.Expired }, TransceiverKind.Qsfp, ModuleOperation.Read).Allowed);
    }

    [Fact]
    public void Blank_module_may_be_read_not_written_and_a_write_is_judged_by_its_target()
    {
        // A null licence with an Unknown kind is the blank-module case: a read passes, but a write
        // is refused with the Blank denial.
        Assert.True(EntitlementPolicy.Evaluate(null, TransceiverKind.Unknown, ModuleOperation.Read).Allowed);
        var write = EntitlementPolicy.Evaluate(null, TransceiverKind.Unknown, ModuleOperation.Write);
        Assert.Equal(EntitlementDenial.Blank, write.Denial);
        // A write to a blank module is judged by the kind the written byte would produce, so 0x0D
        // on an Unknown module resolves to Qsfp. A module already known as Sfp keeps Sfp whatever
        // byte is written.
        Assert.Equal(TransceiverKind.Qsfp, EntitlementPolicy.ResolveWriteGoverningKind(TransceiverKind.Unknown, 0x0D));
        Assert.Equal(TransceiverKind.Sfp, EntitlementPolicy.ResolveWriteGoverningKind(TransceiverKind.Sfp, 0x0D));
    }

    [Fact]
    public void Jws_verify_accepts_only_an_intact_document_of_the_expected_type_and_key()
    {
        using var key = new TestKey();
        using var other = new TestKey();
        // The resolver maps only kid lic1 to the signing key's public key. Any other kid yields
        // null, which Verify reports as KID.
        byte[]? Resolve(string kid) => kid == "lic1" ? key.Spki : null;
        var good = key.Sign(Jws.TypLicense, "lic1", "{\"jti\":\"a\"}");

        var result = Jws.Verify(good, Jws.TypLicense, Resolve);
        Assert.Equal("lic1", result.Kid);
        Assert.Equal("a", result.Payload.GetProperty("jti").GetString());

        // Runs the action, requires a JwsException and returns its Code.
        string Code(Action a) => Assert.Throws<JwsException>(a).Code;
        var parts = good.Split('.');
        // Swapping in a different payload while keeping the original header and signature must
        // fail with SIG.
        var forged = parts[0] + "." + CyroTo.Core.Licensing.Base64Url.Encode("{\"jti\":\"b\"}"u8) + "." + parts[2];
        Assert.Equal("SIG", Code(() => Jws.Verify(forged, Jws.TypLicense, Resolve)));
        // A token with the right header and kid, but signed by a different key, also fails with
        // SIG.
        Assert.Equal("SIG", Code(() => Jws.Verify(other.Sign(Jws.TypLicense, "lic1", "{}"), Jws.TypLicense, Resolve)));
        // A licence token checked against the packet type fails with TYP.
        Assert.Equal("TYP", Code(() => Jws.Verify(good, Jws.TypPacket, Resolve)));
        Assert.Equal("KID", Code(() => Jws.Verify(key.Sign(Jws.TypLicense, "lic9", "{}"), Jws.TypLicense, Resolve)));
        // A header carrying an extra jku member is refused with HEADER.
        Assert.Equal("HEADER", Code(() => Jws.Verify(
            key.SignRaw("{\"alg\":\"ES256\",\"typ\":\"cbl\",\"kid\":\"lic1\",\"jku\":\"https://x\"}", "{}"), Jws.TypLicense, Resolve)));
        // A padding character inside a segment, or a fourth segment, is rejected as FORMAT.
        Assert.Equal("FORMAT", Code(() => Jws.Verify(parts[0] + "=." + parts[1] + "." + parts[2], Jws.TypLicense, Resolve)));
        Assert.Equal("FORMAT", Code(() => Jws.Verify(good + ".x", Jws.TypLicense, Resolve)));
        // A maxLen shorter than the token gives OVERSIZE.
        Assert.Equal("OVERSIZE", Code(() => Jws.Verify(good, Jws.TypLicense, Resolve, maxLen: 10)));
    }

    [Fact]
    public void Keyring_is_taken_only_from_root1_with_a_rising_seq_and_revokes_its_kids()
    {
        using var root = new TestKey();
        using var lic = new TestKey();
        // Trust starts from the root public key plus one pinned licence key under kid lic1.
        var trust = new LicenseTrust(root.Spki, new Dictionary<string, byte[]> { ["lic1"] = lic.Spki });
        // Builds a keyring signed by the root key under kid root1. It holds the given sequence
        // number, one active signing key s1 and the given list of revoked kids.
        string Ring(int seq, string revoked) => root.Sign(Jws.TypKeyring, "root1",
            $"{{\"keyring_seq\":{seq},\"keys\":[{{\"kid\":\"s1\",\"spki\":\"{Convert.ToBase64String(lic.Spki)}\",\"use\":\"sig\",\"status\":\"active\"}}],\"revoked_kids\":[{revoked}]}}");

        // Sequence 2 is accepted, so KeyringSeq becomes 2 and s1 resolves as a signing key. The
        // pinned lic1 still resolves.
        Assert.True(trust.UpdateKeyring(Ring(2, "")));
        Assert.Equal(2, trust.KeyringSeq);
        Assert.Equal(lic.Spki, trust.ResolveSig("s1"));
        Assert.Equal(lic.Spki, trust.ResolveLic("lic1"));
        // An equal sequence (2) or a lower one (1) is refused, so the revocation of lic1 they
        // carry is not applied. A keyring signed by the licence key is also refused, even though
        // it claims kid root1.
        Assert.False(trust.UpdateKeyring(Ring(2, "\"lic1\"")));
        Assert.False(trust.UpdateKeyring(Ring(1, "\"lic1\"")));
        Assert.False(trust.UpdateKeyring(lic.Sign(Jws.TypKeyring, "root1", "{\"keyring_seq\":9}")));
        // Sequence 3 is above the current 2, so it is accepted and its revocation takes effect:
        // lic1 then resolves to null.
        Assert.True(trust.UpdateKeyring(Ring(3, "\"lic1\"")));
        Assert.Null(trust.ResolveLic("lic1"));
    }
}
