/*
 * Exercises TransceiverProgrammer over the in-memory SimulatedAccess, and RawI2cAccess over a
 * ModuleBus wrapping a FakeModule. The tests cover the rule that nothing works before
 * ConnectAsync, and the licence gate that judges a write by the kind it would produce. They also
 * cover soft laser control, which touches a single bit, and the raw I2C path, which selects pages,
 * splits writes at EEPROM page boundaries and survives write-cycle NACKs.
 */
using CyroTo.Core.Access;
using CyroTo.Core.Devices;
using CyroTo.Core.Devices.Simulator;
using CyroTo.Core.Hal;
using CyroTo.Core.Licensing;
using CyroTo.Tests.Fakes;

namespace CyroTo.Tests.Core;

public class ProgrammerTests
{
    /// <summary>
    /// Each test gets a new simulator-backed programmer, so writes made in one test never reach
    /// another.
    /// </summary>
    private static TransceiverProgrammer Simulator() =>
        new(new ProgrammerInfo("sim", "Simulator", TransportKind.Virtual), new SimulatedAccess());

    [Fact]
    public async Task Simulator_identifies_reads_and_writes_only_once_connected()
    {
        var programmer = Simulator();
        // Before ConnectAsync, any read throws HardwareException.
        await Assert.ThrowsAsync<HardwareException>(() => programmer.ReadAsync("A0", 0, 0, 1));
        await programmer.ConnectAsync();

        // The simulator identifies as one fixed SFP module, and its A0 image is 256 bytes long.
        Assert.Equal(new TransceiverInfo("CYROTO", "CB-SFP-1G-SX", "SN0000000001", TransceiverKind.Sfp), await programmer.IdentifyAsync());
        var a0 = await programmer.ReadEepromAsync();
        Assert.Equal(256, a0.Length);
        // A verified three-byte write at offset 96 of A2 reads back unchanged.
        await programmer.WriteVerifiedAsync("A2", 0, 96, [1, 2, 3]);
        Assert.Equal(new byte[] { 1, 2, 3 }, await programmer.ReadAsync("A2", 0, 96, 3));
        Assert.True(await programmer.VerifyAsync(a0));
        // An address the simulator does not serve throws HardwareException.
        await Assert.ThrowsAsync<HardwareException>(() => programmer.ReadAsync("B0", 0, 0, 1));
        Assert.Equal(("commandBased", false), (programmer.Capabilities.Protocol, programmer.Capabilities.HasPowerControl));
    }

    [Fact]
    public async Task Licence_gate_refuses_turning_a_blank_module_into_a_qsfp_at_start_and_allows_sfp()
    {
        var programmer = Simulator();
        var license = LicenseState.Start;
        // The licence is fetched through a closure on each check, so reassigning license below
        // changes the gate without calling ConfigureLicensing again.
        programmer.ConfigureLicensing(() => license, () => true);
        await programmer.ConnectAsync();

        // At Start, writing 0x00 to A0 offset 0 passes, but writing 0x0D is refused as a
        // FormFactor denial for Qsfp. This is because the write is judged by the kind it would
        // create. Writing 0x03 and then 0x00 both pass.
        await programmer.WriteAsync("A0", 0, 0, [0x00]);
        var denied = await Assert.ThrowsAsync<LicenseDeniedException>(() => programmer.WriteAsync("A0", 0, 0, [0x0D]));
        Assert.Equal((EntitlementDenial.FormFactor, TransceiverKind.Qsfp), (denied.Denial, denied.Kind));
        await programmer.WriteAsync("A0", 0, 0, [0x03]);
        await programmer.WriteAsync("A0", 0, 0, [0x00]);

        // Under the term licence the 0x0D write succeeds. Back at Start the module now reads as
        // QSFP, so a two-byte read is refused while a one-byte read of offset 0 still passes.
        license = new LicenseState("pro", LicenseStatus.Active, "account", null, false, true, null);
        await programmer.WriteAsync("A0", 0, 0, [0x0D]);
        license = LicenseState.Start;
        await Assert.ThrowsAsync<LicenseDeniedException>(() => programmer.ReadAsync("A0", 0, 0, 2));
        Assert.Equal(new byte[] { 0x0D }, await programmer.ReadAsync("A0", 0, 0, 1));
    }

    [Fact]
    public async Task Soft_laser_control_flips_only_the_tx_disable_bit()
    {
        var programmer = Simulator();
        await programmer.ConnectAsync();
        // Seeds A2 offset 110 with 0x81. Turning the laser off then yields 0xC1, so only bit 6
        // (0x40) was set and the other bits were kept.
        await programmer.WriteAsync("A2", 0, 110, [0x81]);

        await SoftLaserControl.SetOnAsync(programmer, TransceiverKind.Sfp, false);
        Assert.Equal(new byte[] { 0xC1 }, await programmer.ReadAsync("A2", 0, 110, 1));
        Assert.False(await SoftLaserControl.ReadOnAsync(programmer, TransceiverKind.Sfp));
        await SoftLaserControl.SetOnAsync(programmer, TransceiverKind.Sfp, true);
        // SfpPlus reads the same bit as Sfp. Cfp2 yields null, and setting the laser on an Unknown
        // kind throws.
        Assert.True(await SoftLaserControl.ReadOnAsync(programmer, TransceiverKind.SfpPlus));
        Assert.Null(await SoftLaserControl.ReadOnAsync(programmer, TransceiverKind.Cfp2));
        await Assert.ThrowsAsync<HardwareException>(() => SoftLaserControl.SetOnAsync(programmer, TransceiverKind.Unknown, true));
    }

    [Fact]
    public async Task Raw_access_selects_pages_splits_writes_at_eeprom_pages_and_waits_for_the_write_cycle()
    {
        // With WriteCycleNacks at 2 the write still succeeds; at 1000, further down, it ends in
        // HardwareException.
        var module = new FakeModule { WriteCycleNacks = 2 };
        var bus = new ModuleBus(module);
        var access = new RawI2cAccess(bus);
        await access.OpenAsync();
        var data = Enumerable.Range(1, 20).Select(i => (byte)i).ToArray();

        // Writing 20 bytes to 0xA2 at page 2, offset 130, first writes 2 to register 127. It then
        // splits at 8-byte boundaries into 130–135 (6 bytes), 136–143 (8 bytes) and 144–149 (6
        // bytes), each transfer led by its offset.
        await access.WriteAsync(0xA2, 2, 130, data);
        Assert.Equal([[127, 2], [130, 1, 2, 3, 4, 5, 6], [136, 7, 8, 9, 10, 11, 12, 13, 14], [144, 15, 16, 17, 18, 19, 20]],
            bus.Writes.Where(w => w.Length > 0));
        // Device address 0xA2 shifted right by one is 0x51, the 7-bit address the module image is
        // keyed by.
        Assert.Equal(data, module.Image(0x51, 2)[130..150]);
        Assert.Equal(data, await access.ReadAsync(0xA2, 2, 130, 20));
        // Page 0 at the same offset is still all zeros, which shows the page select took effect.
        Assert.Equal(new byte[20], await access.ReadAsync(0xA2, 0, 130, 20));

        // Presence reads true while the module answers, and raw access offers no laser control.
        // After the write that fails on NACKs, presence reads false.
        Assert.Equal(new ModulePresence(true, TransceiverKind.Unknown), await access.BusPresence!.ReadPresenceAsync());
        Assert.Null(access.BusLaser);
        module.WriteCycleNacks = 1000;
        await Assert.ThrowsAsync<HardwareException>(() => access.WriteAsync(0xA0, 0, 0, new byte[] { 1 }));
        Assert.Equal(new ModulePresence(false, TransceiverKind.Unknown), await access.BusPresence.ReadPresenceAsync());
    }
}
