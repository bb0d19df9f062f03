/*
 * Tests DeviceManager opening, discovery, single-operation leasing and licence wiring over
 * FakeUsbWorld. The class also covers AppConfig save and load, BusSpeed step tables and the
 * conditions under which LicenseHost creates an agent. The settings test writes and deletes the
 * real config.json in AppConfig.ConfigDirectory, so this class shares a collection with other
 * tests that use that file.
 */
using CyroTo.Core;
using CyroTo.Core.Config;
using CyroTo.Core.Devices;
using CyroTo.Core.Devices.Bridges;
using CyroTo.Core.Hal;
using CyroTo.Core.Licensing;
using CyroTo.Tests.Fakes;

namespace CyroTo.Tests.Core;

/// <summary>
/// xUnit never runs tests in the same collection in parallel, which keeps the settings file from
/// being written by two tests at once.
/// </summary>
[Collection("settings file")]
public class DeviceManagerTests
{
    [Fact]
    public async Task Sim_opens_as_the_active_programmer_and_reads_and_writes()
    {
        await using var devices = new DeviceManager(new FakeUsbWorld(), new FakeUsbWorld());
        // No programmer is active before OpenAsync, so RequireActive throws instead of returning
        // null.
        Assert.Throws<HardwareException>(() => devices.RequireActive());

        var info = await devices.OpenAsync("sim");
        Assert.Equal(new ProgrammerInfo("sim", "CyroTo Simulator", TransportKind.Virtual), info);
        var programmer = devices.RequireActive();
        await programmer.WriteAsync("A2", 0, 0, [0x5A]);
        // The simulator answers 0x03 at A0 offset 0, and the byte just written to A2 reads back.
        Assert.Equal(new byte[] { 0x03 }, await programmer.ReadAsync("A0", 0, 0, 1));
        Assert.Equal(new byte[] { 0x5A }, await programmer.ReadAsync("A2", 0, 0, 1));

        await devices.CloseAsync();
        Assert.Null(devices.Active);
        await Assert.ThrowsAsync<HardwareException>(() => devices.OpenAsync("nosuch"));
        // The order of SupportedTypes is asserted, so adding or moving a kind changes this list.
        Assert.Equal(["sim", "sfptotal", "whistle", "ch347", "cp2112", "cp210x", "ftdi"], DeviceManager.SupportedTypes().Select(t => t.Kind));
    }

    [Fact]
    public async Task A_usb_bridge_is_discovered_and_opened_by_vid_pid_and_missing_is_a_hardware_error()
    {
        var module = new FakeModule();
        var world = new FakeUsbWorld();
        await using var devices = new DeviceManager(world, world);
        // With nothing registered, exactly one discovered entry has no ':' in its Id, and that
        // entry is the simulator. Colon-qualified entries are left out of the check.
        Assert.Equal("sim", Assert.Single(devices.Discover(), d => !d.Id.Contains(':')).Id);
        Assert.Contains("не найдено", (await Assert.ThrowsAsync<HardwareException>(() => devices.OpenAsync("cp2112"))).Message);

        // Registering a factory under the CP2112 vendor and product id makes the bridge
        // discoverable. The open by "CP2112" shows that kind lookup ignores case.
        world.Hid[(Cp2112I2cBus.VendorId, Cp2112I2cBus.ProductId)] = () => new FakeCp2112(module);
        Assert.Contains(new ProgrammerInfo("cp2112", "CP2112", TransportKind.FibreUsb), devices.Discover());
        await devices.OpenAsync("CP2112");
        await devices.RequireActive().WriteAsync("A0", 0, 0, [0x03, 0x04]);
        Assert.Equal(new byte[] { 0x03, 0x04 }, module.Image(0x50)[..2]);
        Assert.Equal("rawI2c", devices.RequireActive().Capabilities.Protocol);
    }

    [Fact]
    public async Task Only_one_operation_lease_is_out_at_a_time()
    {
        await using var devices = new DeviceManager(new FakeUsbWorld(), new FakeUsbWorld());
        var first = await devices.AcquireForOperationAsync();
        Assert.True(devices.IsBusy);
        var second = devices.AcquireForOperationAsync();
        // The 50 ms wait gives the second acquire time to complete wrongly. It must still be
        // pending while the first lease is held.
        await Task.Delay(50);
        Assert.False(second.IsCompleted);
        first.Dispose();
        // Disposing the same lease twice must not throw, and the waiting lease must still complete
        // normally afterwards.
        first.Dispose();
        (await second).Dispose();
        Assert.False(devices.IsBusy);
    }

    [Fact]
    public async Task Licence_provider_and_enforcement_reach_the_opened_programmer()
    {
        var enforce = true;
        var license = LicenseState.Start;
        await using var devices = new DeviceManager(new FakeUsbWorld(), new FakeUsbWorld());
        await devices.OpenAsync("sim");
        // The provider lambdas capture locals, so later changes to license and enforce take effect
        // on the next programmer call without reopening.
        devices.LicenseProvider = () => license;
        devices.LicenseEnforcement = () => enforce;
        var programmer = devices.RequireActive();
        await programmer.WriteAsync("A0", 0, 0, [0x00]);

        // Under the Start licence the first write passes, but writing 0x11 is denied. Turning
        // enforcement off lets the same write through.
        await Assert.ThrowsAsync<LicenseDeniedException>(() => programmer.WriteAsync("A0", 0, 0, [0x11]));
        enforce = false;
        await programmer.WriteAsync("A0", 0, 0, [0x11]);
        enforce = true;
        await Assert.ThrowsAsync<LicenseDeniedException>(() => programmer.ReadAsync("A0", 0, 0, 96));
        // A 96-byte read is denied under Start but allowed once the provider returns a pro licence
        // in Grace status.
        license = new LicenseState("pro", LicenseStatus.Grace, "account", null, false, true, null);
        Assert.Equal(96, (await programmer.ReadAsync("A0", 0, 0, 96)).Length);
    }

    [Fact]
    public void Settings_survive_save_and_load_and_a_broken_file_gives_defaults()
    {
        var config = new AppConfig { Port = 28000, DefaultDeviceId = "whistle:COM3", I2cSpeed = "Fast400k", LastUpdateCheckUtc = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc) };
        config.Save();
        var loaded = AppConfig.Load();
        Assert.Equal((28000, "whistle:COM3", I2cSpeed.Fast400k, config.LastUpdateCheckUtc), (loaded.Port, loaded.DefaultDeviceId, loaded.ParseI2cSpeed(), loaded.LastUpdateCheckUtc));
        // UrlFor formats the local address with the port it is given, not the stored Port.
        Assert.Equal("http://localhost:28001/", loaded.UrlFor(28001));

        // Invalid JSON must not throw. Load then returns defaults: port 27180, enforcement and
        // port detection on, and a 10-second detection window.
        File.WriteAllText(Path.Combine(AppConfig.ConfigDirectory, "config.json"), "{ broken");
        var defaults = AppConfig.Load();
        Assert.Equal((27180, true, true, 10), (defaults.Port, defaults.LicenseEnforcement, defaults.PortDetect, defaults.PortDetectSeconds));
        // An unrecognised speed string such as "fast" falls back to Standard100k.
        Assert.Equal(I2cSpeed.Standard100k, new AppConfig { I2cSpeed = "fast" }.ParseI2cSpeed());
        File.Delete(Path.Combine(AppConfig.ConfigDirectory, "config.json"));
    }

    [Fact]
    public void Bus_speed_offers_each_device_its_own_steps_and_stores_only_those()
    {
        Assert.Equal(BusSpeedKind.Whistle, BusSpeed.KindOf("whistle:COM3"));
        Assert.Equal(BusSpeedKind.Bridge, BusSpeed.KindOf("CH347"));
        Assert.Equal(BusSpeedKind.Fixed, BusSpeed.KindOf("sim"));
        Assert.Equal(BusSpeedKind.Fixed, BusSpeed.KindOf(null));
        Assert.Equal(["20k", "100k", "400k", "750k"], BusSpeed.Labels(BusSpeedKind.Bridge));
        Assert.Equal(10, BusSpeed.Labels(BusSpeedKind.Whistle).Count);
        Assert.Empty(BusSpeed.Labels(BusSpeedKind.Fixed));

        var config = new AppConfig();
        Assert.Equal("100k", BusSpeed.Current(BusSpeedKind.Bridge, config));
        // The bridge step "400k" is stored as I2cSpeed, and the whistle step "70k" is stored as
        // WhistleSpeedKhz 70. "400k" is not a whistle step, so it is rejected and leaves both
        // values as they were.
        Assert.True(BusSpeed.TryStore(BusSpeedKind.Bridge, "400k", config));
        Assert.True(BusSpeed.TryStore(BusSpeedKind.Whistle, "70k", config));
        Assert.False(BusSpeed.TryStore(BusSpeedKind.Whistle, "400k", config));
        Assert.Equal((I2cSpeed.Fast400k, 70), (config.ParseI2cSpeed(), config.WhistleSpeedKhz));
        Assert.Equal("70k", BusSpeed.Current(BusSpeedKind.Whistle, config));
        Assert.Null(BusSpeed.Current(BusSpeedKind.Fixed, config));
    }

    [Fact]
    public void Licence_host_creates_no_agent_without_trust_anchors_or_when_disabled()
    {
        var states = new List<LicenseState>();
        // This build has no embedded trust anchors, so TryCreate with default settings returns
        // null.
        Assert.Null(LicenseTrustAnchors.TryLoadEmbedded());
        Assert.Null(LicenseHost.TryCreate(new AppConfig(), states.Add));
        using var server = new LicenseServerFake();
        using var dir = new TempDir();
        // Disabling the licence prevents an agent even when trust and storage are supplied. With
        // them and a refusing transport an agent is created, but creating it publishes no state.
        Assert.Null(LicenseHost.TryCreate(new AppConfig { LicenseEnabled = false }, states.Add, trust: server.NewTrust(), storageDir: dir.Path));
        Assert.NotNull(LicenseHost.TryCreate(new AppConfig(), states.Add, transport: new RefusingLicenseTransport(), trust: server.NewTrust(), storageDir: dir.Path));
        Assert.Empty(states);
    }
}
