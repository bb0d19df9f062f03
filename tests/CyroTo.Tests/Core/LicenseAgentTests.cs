/*
 * Tests the licence client stack against LicenseServerFake and RefusingLicenseTransport, keeping
 * storage in a temporary directory. LicenseAgent runs enroll and check-in through LicenseClient
 * and persists the record in LocalLicenseStorage. LicenseVerifier checks signature, schema,
 * install binding and hardware binding. The clock watermark and the AccountLinker device-code
 * polling flow are covered as well. Storage opened on the same directory reuses the keys created
 * earlier, which lets tests read the install id or record that the agent uses.
 */
using System.Security.Cryptography;
using System.Text.Json;
using CyroTo.Core.Hw;
using CyroTo.Core.Licensing;

namespace CyroTo.Tests.Core;

public class LicenseAgentTests
{
    private static readonly HwComponents Machine = new(Plat: "4C4C4544-0031-3510-8052-B4C04F4A4E31", SysSerial: "SYS-SERIAL-77", Board: "BOARD-SERIAL-9", OsId: "8b2f6c2e1d4a4b8f9c0d1e2f3a4b5c6d");

    /// <summary>
    /// Each call builds a new client from the keys already stored in dir, so an agent and a later
    /// LocalLicenseStorage on the same path see the same install and record.
    /// </summary>
    private static LicenseAgent Agent(ILicenseTransport transport, LicenseTrust trust, string dir, List<LicenseState> states)
    {
        var storage = new LocalLicenseStorage(dir);
        var client = new LicenseClient(transport, storage.LoadOrCreateDeviceKey(), trust, storage.LoadOrCreateStateKey());
        return new LicenseAgent(client, storage, trust, () => new EnrollInput(Machine, "1.0", "1.0", "linux", "6.1", "1.0.0"), states.Add);
    }

    [Fact]
    public async Task An_unreachable_server_leaves_start_offline_and_stores_no_licence()
    {
        using var server = new LicenseServerFake();
        using var dir = new TempDir();
        var states = new List<LicenseState>();

        var state = await Agent(new RefusingLicenseTransport(), server.NewTrust(), dir.Path, states).RunOnceAsync();

        Assert.Equal(LicenseState.Start, state);
        Assert.False(state.Online);
        // A failed run still publishes exactly one state, the offline Start state.
        Assert.Equal([state], states);
        Assert.Null(new LocalLicenseStorage(dir.Path).LoadOrInitRecord().Jws);
    }

    [Fact]
    public async Task Enroll_stores_the_licence_and_a_later_revocation_keeps_the_lost_tier()
    {
        using var server = new LicenseServerFake();
        using var dir = new TempDir();
        var states = new List<LicenseState>();
        // The install id is read before the agent exists, so the enrolled licence is bound to the
        // same key the agent loads from that directory.
        var installId = new LocalLicenseStorage(dir.Path).LoadOrCreateDeviceKey().InstallId;
        server.Answer = (path, _) => path == "/v1/install/enroll" ? ("ok", null, server.License(installId)) : ("revoked", null, null);
        var agent = Agent(server, server.NewTrust(), dir.Path, states);

        var enrolled = await agent.RunOnceAsync();
        Assert.Equal("pro", enrolled.Tier);
        Assert.Equal(LicenseStatus.Active, enrolled.Status);
        Assert.True(enrolled.Online);
        Assert.Equal("L1", new LocalLicenseStorage(dir.Path).LoadOrInitRecord().Jti);
        // The client must fetch the server keys before it can trust the enrolled licence.
        Assert.Contains("/v1/keys", server.Paths);

        var revoked = await agent.RunOnceAsync();
        Assert.Equal("/v1/license/checkin", server.Paths[^1]);
        Assert.Equal(("pro", LicenseStatus.Revoked, "revoked"), (revoked.Tier, revoked.Status, revoked.Reason));
        var record = new LocalLicenseStorage(dir.Path).LoadOrInitRecord();
        // A revoked check-in keeps the pro tier in the reported state, and the record stores it as
        // LostTier. Term rights, however, are gone.
        Assert.Equal(("pro", "revoked"), (record.LostTier, record.LostStatus));
        Assert.False(EntitlementPolicy.HasTermRights(revoked));
    }

    [Fact]
    public void Verifier_accepts_a_bound_licence_and_refuses_other_installs_hardware_and_terms()
    {
        using var server = new LicenseServerFake();
        var trust = server.NewTrust();
        var stateKey = RandomNumberGenerator.GetBytes(32);
        // Only the file part of the hardware vector is embedded in the licence, built with the
        // same state key the verifier receives.
        var parts = HwVector.Build(Machine, stateKey).file;

        var lic = LicenseVerifier.Verify(server.License("iid-1", hwParts: parts), trust, "iid-1", Machine, stateKey);
        Assert.True(lic.HasTerm);
        Assert.Equal("pro", LicenseState.FromLicense(lic, DateTimeOffset.UtcNow, false).Tier);

        string Code(string jws, HwComponents hw) => Assert.Throws<JwsException>(() => LicenseVerifier.Verify(jws, trust, "iid-1", hw, stateKey)).Code;
        // A licence for another install id and one bound to other hardware fail with different
        // codes, so a caller can tell the two apart.
        Assert.Equal("license-install-binding", Code(server.License("iid-2"), Machine));
        Assert.Equal("license-hardware-binding", Code(server.License("iid-1", hwParts: parts), new HwComponents(Plat: "11111111-2222-3333-4444-555555555555", OsId: "another-machine-id")));
        // An expiry 500 days ahead and one 120 seconds past both fail schema checks.
        Assert.Equal("license-schema", Code(server.License("iid-1", exp: LicenseServerFake.Now + 500L * 86400), Machine));
        Assert.Equal("license-schema", Code(server.License("iid-1", exp: LicenseServerFake.Now - 120), Machine));
        // A packet of the licence type with an empty JSON body fails already at the signature
        // check.
        Assert.Equal("SIG", Code(server.Packets.Sign(Jws.TypLicense, "lic1", "{}"), Machine));
    }

    [Fact]
    public void Clock_mark_never_moves_backwards_unless_the_server_time_is_authenticated()
    {
        using var dir = new TempDir();
        var storage = new LocalLicenseStorage(dir.Path);
        var key = storage.LoadOrCreateStateKey();
        // The watermark keeps the highest local time seen and persists it, so a new storage
        // instance given an earlier time still returns 2_000_000_000.
        Assert.Equal(2_000_000_000, storage.ObserveClock(2_000_000_000, null, key));
        Assert.Equal(2_000_000_000, new LocalLicenseStorage(dir.Path).ObserveClock(1_000_000_000, null, key));
        Assert.Equal(2_000_000_100, storage.ObserveClock(2_000_000_100, null, key));
        // An authenticated server time replaces the mark even when it is lower. The later local
        // time of 5 then returns 1_900_000_000.
        Assert.Equal(1_900_000_000, storage.ObserveClock(1, 1_900_000_000, key));
        Assert.Equal(1_900_000_000, storage.ObserveClock(5, null, key));

        File.WriteAllText(Path.Combine(dir.Path, "clock.wm"), "not json");
        // After the mark file is overwritten with invalid JSON, the same instance still returns
        // the mark.
        Assert.Equal(1_900_000_000, storage.ObserveClock(5, null, key));
    }

    [Theory]
    [InlineData("ok", AccountLinkStatus.Ok)]
    [InlineData("access_denied", AccountLinkStatus.Denied)]
    [InlineData("expired_token", AccountLinkStatus.Expired)]
    [InlineData("boom", AccountLinkStatus.Failed)]
    public async Task Account_link_polls_until_the_user_decides(string decision, AccountLinkStatus expected)
    {
        using var server = new LicenseServerFake();
        using var dir = new TempDir();
        var polls = 0;
        // The first token poll answers authorization_pending and the second returns the decision.
        // The account token embeds the device code, giving "t-dc", and the link response echoes it
        // back as trial_hint.
        server.Answer = (path, body) => path switch
        {
            "/v1/auth/device" => ("ok", new { device_code = "dc", user_code = "ABCD-1234", verification_uri = "https://x.example/link", interval = 1, expires_in = 60 }, null),
            "/v1/auth/device/token" => ++polls < 2 ? ("authorization_pending", null, null) : (decision, new { account_token = "t-" + body.GetProperty("device_code").GetString() }, null),
            "/v1/license/link" => ("ok", new { plan = "trial", verify_email = true, trial_hint = body.GetProperty("account_token").GetString() }, null),
            _ => ("?", null, null),
        };
        var storage = new LocalLicenseStorage(dir.Path);
        var trust = server.NewTrust();
        var client = new LicenseClient(server, storage.LoadOrCreateDeviceKey(), trust, storage.LoadOrCreateStateKey());
        await client.RefreshKeysAsync();
        DeviceLinkPrompt? shown = null;

        var result = await new AccountLinker(client, null).LinkAsync(p => { shown = p; return Task.CompletedTask; });

        Assert.Equal(new DeviceLinkPrompt("ABCD-1234", "https://x.example/link", null), shown);
        Assert.Equal(expected, result.Status);
        // Every decision, including the failing ones, takes exactly two polls: one pending answer
        // and then the decision.
        Assert.Equal(2, polls);
        if (expected == AccountLinkStatus.Ok)
            Assert.Equal(new AccountLinkResult(AccountLinkStatus.Ok, null, "trial", true, "t-dc"), result);
    }

    [Fact]
    public async Task Account_link_reports_an_unreachable_server_and_an_expired_code()
    {
        using var server = new LicenseServerFake();
        using var dir = new TempDir();
        var storage = new LocalLicenseStorage(dir.Path);
        var key = storage.LoadOrCreateDeviceKey();
        var stateKey = storage.LoadOrCreateStateKey();
        var offline = new LicenseClient(new RefusingLicenseTransport(), key, server.NewTrust(), stateKey);
        // With a refusing transport the device-code request fails, so the result is Unreachable
        // and no prompt is awaited.
        Assert.Equal(AccountLinkStatus.Unreachable, (await new AccountLinker(offline, null).LinkAsync(_ => Task.CompletedTask)).Status);

        // The code expires after 1 second with a 1-second interval while every poll stays pending,
        // so linking must stop with Expired.
        server.Answer = (path, _) => path == "/v1/auth/device"
            ? ("ok", new { device_code = "dc", user_code = "U", verification_uri = "https://x.example", interval = 1, expires_in = 1 }, null)
            : ("authorization_pending", null, null);
        var trust = server.NewTrust();
        var client = new LicenseClient(server, key, trust, stateKey);
        await client.RefreshKeysAsync();
        Assert.Equal(AccountLinkStatus.Expired, (await new AccountLinker(client, null).LinkAsync(_ => Task.CompletedTask)).Status);
    }
}
