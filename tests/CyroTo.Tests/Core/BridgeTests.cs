/*
 * Tests each USB or serial I2C bridge against a chip fake that emulates its transport and passes
 * traffic to a FakeModule, which keeps EEPROM images at 0x50 and 0x51. Most tests follow one
 * pattern. RoundTripAsync wraps the bus in RawI2cAccess and a TransceiverProgrammer, writes a
 * 128-byte image, and checks both the module's stored bytes and the read-back. The test then flips
 * flags on the fake (Silent, Lost, Stuck, Mute, Detached) to check how each failure reaches the
 * caller. Nack probes address 0x52, which every test expects to fail with a HardwareException. The
 * SfpTotal test uses a text-command access instead of a raw bus.
 */
using CyroTo.Core.Access;
using CyroTo.Core.Devices;
using CyroTo.Core.Devices.Bridges;
using CyroTo.Core.Devices.SfpTotal;
using CyroTo.Core.Hal;
using CyroTo.Core.Usb;
using CyroTo.Tests.Fakes;

namespace CyroTo.Tests.Core;

/// <summary>Each bridge behind a fake of its transport that answers like the chip, with a module EEPROM at 0x50/0x51.</summary>
public class BridgeTests
{
    /// <summary>
    /// The fixed seed 7 makes every run produce the same 128 bytes. Byte 0 is forced to 0x03 so
    /// that later single-byte reads of offset 0 can expect exactly { 0x03 }.
    /// </summary>
    private static byte[] Image()
    {
        var image = new byte[128];
        new Random(7).NextBytes(image);
        image[0] = 0x03;
        return image;
    }

    /// <summary>The programmer over RawI2cAccess over the bus: write a module image, then read it back byte-exact.</summary>
    private static async Task<TransceiverProgrammer> RoundTripAsync(II2cBus bus, FakeModule module)
    {
        // The programmer is built directly on RawI2cAccess, so the bus under test is the only path
        // to the module. The "A0" read is compared with module.Image(0x50), which ties that page
        // name to address 0x50.
        var programmer = new TransceiverProgrammer(new ProgrammerInfo("test", "Test", TransportKind.FibreUsb), new RawI2cAccess(bus));
        await programmer.ConnectAsync();
        var image = Image();
        await programmer.WriteEepromAsync(image);
        // This checks the fake's stored bytes, not a read through the bus, so the write path is
        // verified on its own before the read-back checks the read path.
        Assert.Equal(image, module.Image(0x50)[..128]);
        Assert.Equal(image, await programmer.ReadAsync("A0", 0, 0, 128));
        return programmer;
    }

    /// <summary>
    /// ThrowsAnyAsync also accepts subclasses of HardwareException, so callers can inspect the
    /// message whatever concrete type each bus throws.
    /// </summary>
    private static Task<HardwareException> Nack(II2cBus bus) =>
        Assert.ThrowsAnyAsync<HardwareException>(() => bus.WriteReadAsync(0x52, new byte[] { 0 }, 1));

    [Fact]
    public async Task Ch347_over_hid_reads_writes_and_reports_nack_silence_and_a_lost_channel()
    {
        var module = new FakeModule();
        var chip = new FakeCh347(module);
        // The cast selects the HID constructor of Ch347I2cBus. FakeCh347 implements both
        // transports, and the bulk test below casts to IUsbBulkDevice instead.
        var bus = new Ch347I2cBus((IHidDevice)chip);
        await RoundTripAsync(bus, module);
        Assert.Equal(0x1234, bus.FirmwareVersion);

        Assert.Contains("NACK", (await Nack(bus)).Message);
        // Silent is cleared before Lost is set, and the read in between must return 0x03. That
        // shows the bus recovers from a silent chip without being reopened.
        chip.Silent = true;
        Assert.Contains("нет ответа", (await Assert.ThrowsAsync<HardwareException>(() => bus.WriteAsync(0x50, new byte[] { 0, 1 }))).Message);
        chip.Silent = false;
        Assert.Equal(new byte[] { 0x03 }, await bus.WriteReadAsync(0x50, new byte[] { 0 }, 1));
        chip.Lost = true;
        Assert.Contains("потерян", (await Assert.ThrowsAsync<HardwareException>(() => bus.WriteAsync(0x50, new byte[] { 0 }))).Message);
    }

    [Fact]
    public async Task Ch347_over_bulk_reads_writes_and_passes_a_detach_through()
    {
        var module = new FakeModule();
        var chip = new FakeCh347(module);
        var bus = new Ch347I2cBus((IUsbBulkDevice)chip);
        await RoundTripAsync(bus, module);
        chip.Detached = true;
        // ThrowsAsync matches the exact type, so a detach must reach the caller as
        // DeviceDetachedException and not be wrapped in a HardwareException.
        await Assert.ThrowsAsync<DeviceDetachedException>(() => bus.WriteReadAsync(0x50, new byte[] { 0 }, 1));
    }

    [Fact]
    public async Task Cp2112_reads_in_61_byte_pieces_writes_cancels_a_failed_transfer_and_reports_nack_and_a_lost_channel()
    {
        // WriteCycleNacks is set on the module, so the round trip passes only if the bus copes
        // with the refusals the fake is configured to give.
        var module = new FakeModule { WriteCycleNacks = 2 };
        var chip = new FakeCp2112(module);
        var bus = new Cp2112I2cBus(chip);
        await RoundTripAsync(bus, module);

        Assert.Contains("NACK", (await Nack(bus)).Message);
        // A 17-byte address phase and a 62-byte plain write are both expected to throw, which puts
        // these sizes beyond what this bus accepts in one call.
        await Assert.ThrowsAsync<HardwareException>(() => bus.WriteReadAsync(0x50, new byte[17], 1));
        await Assert.ThrowsAsync<HardwareException>(() => bus.WriteAsync(0x50, new byte[62]));
        // Stuck is never reset, yet the next read must return 0x03. The bus therefore has to clear
        // the failed transfer itself before the following call.
        chip.Stuck = true;
        await Assert.ThrowsAsync<HardwareException>(() => bus.WriteReadAsync(0x50, new byte[] { 0 }, 1));
        Assert.Equal(new byte[] { 0x03 }, await bus.WriteReadAsync(0x50, new byte[] { 0 }, 1));
        chip.Lost = true;
        await Assert.ThrowsAsync<HardwareException>(() => bus.WriteReadAsync(0x50, new byte[] { 0 }, 1));
        // Once the channel is lost, even SetSpeedAsync fails, so the lost state also covers
        // configuration calls, not only data transfers.
        await Assert.ThrowsAsync<HardwareException>(() => bus.SetSpeedAsync(I2cSpeed.Fast400k));
    }

    [Fact]
    public async Task Cp210x_reads_writes_controls_the_cage_and_reports_short_reads_and_a_detach()
    {
        var module = new FakeModule();
        var chip = new FakeCp210x(module);
        // All four delays are zeroed so the test does not wait on real timing; the fake answers at
        // once.
        var bus = new Cp210xI2cBus(chip) { EepromWriteDelayMs = 0, RegWriteDelayMs = 0, ReadSettleMsBase = 0, ReadSettleMsPerByte = 0 };
        var programmer = await RoundTripAsync(bus, module);
        Assert.True(chip.Powered);

        // Only this bus supplies Presence and Laser to the programmer in these tests. The fake
        // reports a module as present, but of unknown kind.
        Assert.Equal(new ModulePresence(true, TransceiverKind.Unknown), await programmer.Presence!.ReadPresenceAsync());
        await programmer.Laser!.SetLaserAsync(false);
        Assert.True(chip.TxDisabled);
        Assert.Equal(false, await programmer.Laser.ReadLaserAsync());
        // ReadStatusAsync reads the cage lines straight from the bus, after the laser has been
        // switched off above.
        Assert.Equal(new CageStatus(true, true, false, true, true), await bus.ReadStatusAsync());

        // On this bus a NACK surfaces as a short read; the expected fragment holds the received
        // and requested counts, 0 and 1.
        Assert.Contains("0 из 1", (await Nack(bus)).Message);
        chip.Detached = true;
        await Assert.ThrowsAsync<DeviceDetachedException>(() => bus.WriteReadAsync(0x50, new byte[] { 0 }, 1));
    }

    [Fact]
    public async Task Ftdi_mpsse_reads_writes_and_reports_nack_missing_data_and_a_detach()
    {
        var module = new FakeModule { WriteCycleNacks = 1 };
        var chip = new FakeFtdiMpsse(module);
        var bus = new FtdiMpsseI2cBus(chip);
        await RoundTripAsync(bus, module);
        // A new RawI2cAccess over the same bus exposes the bus's hardware warnings, which must
        // include the jumper tag.
        Assert.Contains("check-3v3-jumper", new RawI2cAccess(bus).HardwareWarnings);

        Assert.Contains("NACK", (await Nack(bus)).Message);
        // After the NACK the fake must report Idle, so a failed transfer must not leave the MPSSE
        // engine mid-sequence.
        Assert.True(chip.Idle);
        chip.Mute = true;
        Assert.Contains("статус", (await Assert.ThrowsAsync<HardwareException>(() => bus.WriteReadAsync(0x50, new byte[] { 0 }, 1))).Message);
        chip.Detached = true;
        await Assert.ThrowsAsync<DeviceDetachedException>(() => bus.WriteAsync(0x50, new byte[] { 0 }));
    }

    [Fact]
    public async Task EzCoding_reads_writes_and_reports_nack_and_a_lost_channel()
    {
        var module = new FakeModule();
        var chip = new FakeEzCoding(module);
        var bus = new EzCodingI2cBus(chip);
        await RoundTripAsync(bus, module);

        Assert.Contains("NACK", (await Nack(bus)).Message);
        await Assert.ThrowsAsync<HardwareException>(() => bus.WriteReadAsync(0x50, new byte[2], 1));
        chip.Lost = true;
        Assert.Contains("сбой канала", (await Assert.ThrowsAsync<HardwareException>(() => bus.WriteAsync(0x50, new byte[] { 0, 1 }))).Message);
    }

    [Fact]
    public async Task Whistle_sync_bus_speaks_i2c_in_samples_and_reports_nacks_where_the_com_line_bus_does()
    {
        var syncModule = new FakeModule { WriteCycleNacks = 3 };
        // Delay makes the fake port answer several samples late. The assertion below requires
        // sync.ResponseOffset to equal that delay of 3, so the bus must find the offset itself.
        var port = new FakeBitBangPort(new I2cLineSlave(syncModule)) { Delay = 3 };
        var sync = new WhistleSyncI2cBus(port, 40);
        await RoundTripAsync(sync, syncModule);
        Assert.Equal((20, 3, 200_000), (port.Mask, sync.ResponseOffset, port.Rate));

        var lineModule = new FakeModule();
        var lines = new WhistleI2cBus(new FakeSerialLines(new I2cLineSlave(lineModule)), 0);
        await RoundTripAsync(lines, lineModule);

        // Both modules are write-protected. Faults then collects three messages per bus: a read
        // from 0x52, an empty address-only write to 0x52, and a write to protected memory at 0x50.
        // The two arrays must match text for text.
        foreach (var m in new[] { syncModule, lineModule }) m.WriteProtected = true;
        async Task<string[]> Faults(II2cBus bus) =>
        [
            (await Assert.ThrowsAsync<HardwareException>(() => bus.WriteReadAsync(0x52, new byte[] { 0 }, 2))).Message,
            (await Assert.ThrowsAsync<HardwareException>(() => bus.WriteAsync(0x52, ReadOnlyMemory<byte>.Empty))).Message,
            (await Assert.ThrowsAsync<HardwareException>(() => bus.WriteAsync(0x50, new byte[] { 0, 1, 2 }))).Message,
        ];
        Assert.Equal(await Faults(lines), await Faults(sync));
        // After the three faults the sync bus must still read normally.
        Assert.Equal(new byte[] { 0x03 }, await sync.WriteReadAsync(0x50, new byte[] { 0 }, 1));
    }

    [Fact]
    public async Task Whistle_selector_takes_bit_bang_when_it_loops_and_falls_back_to_com_lines_when_not()
    {
        var module = new FakeModule();
        var slave = new I2cLineSlave(module);
        // The COM-line factory throws, so a passing round trip proves the selector took the
        // bit-bang port.
        var good = new WhistleI2cBusSelector(() => new FakeBitBangPort(slave), () => throw new InvalidOperationException());
        await RoundTripAsync(good, module);
        Assert.True(good.IsBitBang);

        var reset = 0;
        // With Looped false the loopback check fails. The selector must then call resetToUart
        // exactly once and fall back to the COM-line bus, and it must not leave the dead port
        // marked as opened.
        var dead = new FakeBitBangPort(slave) { Looped = false };
        var fallback = new WhistleI2cBusSelector(() => dead, () => new WhistleI2cBus(new FakeSerialLines(slave), 0), resetToUart: () => reset++);
        await RoundTripAsync(fallback, module);
        Assert.False(fallback.IsBitBang || dead.Opened);
        Assert.Equal(1, reset);
        Assert.Contains("петля", (await fallback.GetDeviceStatusAsync()).Detail);

        // When the bit-bang port fails and the fallback factory throws, OpenAsync must surface the
        // fallback's own message.
        var none = new WhistleI2cBusSelector(() => dead, () => throw new HardwareException("COM9 занят"));
        Assert.Contains("COM9 занят", (await Assert.ThrowsAsync<HardwareException>(() => none.OpenAsync())).Message);
    }

    [Fact]
    public async Task D2xx_port_drives_the_sync_bus_and_reports_a_foreign_chip_and_a_detach()
    {
        var module = new FakeModule();
        var d2xx = new FakeD2xx(new I2cLineSlave(module));
        // FakeD2xx is driven through FtdiD2xxBitBangPort. With product id 0x6001 the port must
        // report its chip as FT232R.
        var port = new FtdiD2xxBitBangPort("SFPT-W01", 3, 0x6001, d2xx);
        await RoundTripAsync(new WhistleSyncI2cBus(port), module);
        Assert.Equal("FT232R", port.Chip);

        // A nonzero IoStatus on the fake must surface from Transfer as DeviceDetachedException.
        // The async lambda only adapts the synchronous call to ThrowsAsync.
        d2xx.IoStatus = 4;
        await Assert.ThrowsAsync<DeviceDetachedException>(async () => port.Transfer(new byte[4]));
        // Close must still return the bit mode to 0 after the detach.
        port.Close();
        Assert.Equal((byte)0, d2xx.BitMode);

        d2xx.IoStatus = 0;
        // After the product id changes, Open must refuse the device with a message naming the PID.
        d2xx.Pid = 0x6015;
        Assert.Contains("PID", Assert.Throws<HardwareException>(() => port.Open(20)).Message);
    }

    [Fact]
    public async Task SfpTotal_reads_dumps_writes_pages_sees_presence_and_turns_qerr_into_an_exception()
    {
        var module = new FakeModule();
        var board = new FakeSfpTotalBoard(module);
        // InterByteQuietMs is kept at 1 ms so the text protocol does not slow the test.
        var access = new SfpTotalCommandAccess(board) { InterByteQuietMs = 1 };
        var programmer = new TransceiverProgrammer(new ProgrammerInfo("sfptotal", "SFP_Total", TransportKind.FibreUsb), access);
        await programmer.ConnectAsync();
        var image = Image();

        await programmer.WriteEepromAsync(image);
        Assert.Equal(image, module.Image(0x50)[..128]);
        Assert.Equal(image, await programmer.ReadAsync("A0", 0, 0, 128));
        // The command traces as w, type 0, address A2, page 03, offset C8 (200), length-1 00, data
        // AB. The byte lands at module.Image(0x51, 3)[200].
        await programmer.WriteAsync("A2", 3, 200, [0xAB]);
        Assert.Equal(0xAB, module.Image(0x51, 3)[200]);
        Assert.Equal("w0A203C800AB", board.Commands[^1]);

        Assert.Equal(new ModulePresence(true, TransceiverKind.Sfp), await programmer.Presence!.ReadPresenceAsync());
        // Switching the type to QSFP28 changes the type digit in later commands, which is why the
        // retry count below looks for "r3A0000000".
        access.SetModuleType("QSFP28");
        await programmer.Laser!.SetLaserAsync(false);
        Assert.Equal("TX_DIS=1", board.Commands[^1]);

        // With 2 write timeouts the read still succeeds, after sending the same command 3 times.
        // With 3 timeouts a TimeoutException is raised, so at most three attempts are made.
        board.WriteTimeouts = 2;
        Assert.Equal(new byte[] { 0x03 }, await programmer.ReadAsync("A0", 0, 0, 1));
        Assert.Equal(3, board.Commands.Count(c => c == "r3A0000000"));
        board.WriteTimeouts = 3;
        await Assert.ThrowsAsync<TimeoutException>(() => programmer.ReadAsync("A0", 0, 0, 1));

        // A QERR reply must become SfpTotalQErrorException with the bare code, without its "QERR:"
        // prefix.
        board.QErr = "W30";
        var qerr = await Assert.ThrowsAsync<SfpTotalQErrorException>(() => programmer.WriteAsync("A0", 0, 10, [1]));
        Assert.Equal("W30", qerr.QErrCode);
    }
}
