/*
 * Tests pure encoders and parsers with fixed inputs: SfpTotal command strings, dump text and slot
 * status, QERR code handling, FsBox frames per revision, hardware-value normalisation and SMBIOS
 * parsing, serial-port discovery helpers, and driver catalog validation. No device or file is
 * involved, so every expected value traces directly from the input shown.
 */
using System.Text;
using CyroTo.Core.Devices;
using CyroTo.Core.Devices.FsBox;
using CyroTo.Core.Devices.SfpTotal;
using CyroTo.Core.Drivers;
using CyroTo.Core.Hal;
using CyroTo.Core.Hw;

namespace CyroTo.Tests.Core;

public class DeviceRulesTests
{
    [Fact]
    public void SfpTotal_commands_encode_type_address_page_offset_and_length_and_dumps_parse_to_bytes()
    {
        // The read traces as r, type 0, address A0, page 00, offset 01, then the length minus one:
        // 16 becomes 0F.
        Assert.Equal("r0A000010F", SfpTotalCommands.BuildRead(SfpTotalType.Sfp, 0xA0, 0x00, 0x01, 16));
        // The QSFP type encodes as 3. readBack switches the command letter to uppercase W, and 2
        // data bytes give a length field of 01.
        Assert.Equal("W3A2037F01ABCD", SfpTotalCommands.BuildWrite(SfpTotalType.Qsfp, 0xA2, 0x03, 0x7F, new byte[] { 0xAB, 0xCD }, readBack: true));
        Assert.StartsWith("w", SfpTotalCommands.BuildWrite(SfpTotalType.Sfp, 0xA0, 0, 0, new byte[] { 1 }, readBack: false));
        // A zero length would give a length field of -1, so it is rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => SfpTotalCommands.BuildRead(SfpTotalType.Sfp, 0xA0, 0, 0, 0));

        // The dump holds the echoed command, "NN:" rows of hex bytes with an ASCII column after
        // '|', and the '>' prompt. ParseDump stops at the requested count, so asking for 2 returns
        // only 3 and 4.
        var dump = "r0A0000004\r\n00: 03 04 07 00 |....\r\n04: 20 |  \r\n>";
        Assert.Equal(new byte[] { 3, 4, 7, 0, 0x20 }, SfpTotalCommands.ParseDump(dump, 5));
        Assert.Equal(new byte[] { 3, 4 }, SfpTotalCommands.ParseDump(dump, 2));
    }

    [Fact]
    public void SfpTotal_status_finds_the_inserted_slot_in_both_forms()
    {
        // In this form a 0 flag marks the inserted slot, so the QSFP line, the only one at 0,
        // gives Qsfp. The missing space in "GBIC :1" must still parse.
        Assert.Equal(new ModulePresence(true, TransceiverKind.Qsfp),
            SfpTotalStatus.Parse("GBIC :1\r\nSFP  : 1\r\nQSFP : 0\r\nOSFP : 1\r\n"));
        Assert.Equal(new ModulePresence(true, TransceiverKind.Sfp),
            SfpTotalStatus.Parse("[SFP]: MOD_ABS=0 TX_DIS=0\n[QSFP]: MOD_ABS=1\n"));
        Assert.Equal(new ModulePresence(false, TransceiverKind.Unknown), SfpTotalStatus.Parse("SFP  : 1\nOSFP : 1\n"));
        Assert.Null(SfpTotalStatus.Parse("garbage"));
    }

    [Fact]
    public void QError_codes_are_extracted_and_described()
    {
        Assert.True(QErrorCatalog.IsQError("QERR:MTODC"));
        // Code finds the "qerr:" marker regardless of case and returns the trimmed code in
        // uppercase.
        Assert.Equal("SFP_EMPTY", QErrorCatalog.Code("> qerr: sfp_empty\r\n"));
        Assert.Null(QErrorCatalog.Code("OK"));
        Assert.True(QErrorCatalog.IsBusFatal("SCL"));
        Assert.False(QErrorCatalog.IsBusFatal("W30"));
        Assert.Equal("Запись отклонена: поле защищено от изменений. (QERR:W30)", QErrorCatalog.Describe("QERR:W30"));
        // Text without a QERR code is returned trimmed instead of being looked up.
        Assert.Equal("timeout", QErrorCatalog.Describe(" timeout "));
    }

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    public void FsBox_frames_carry_checksum_terminator_and_write_ack_per_revision(int rev)
    {
        var codec = new FsBoxFrameCodec(rev, 64, 64, 0x01, 0x02);
        var request = codec.BuildRequest(0x52, new byte[] { 0xA0, 0x10 });
        Assert.Equal(0x52, request[FsBoxFrameCodec.CommandIndex]);
        // The '$' terminator sits at index 62 for revision 1 and 63 for revision 2. The checksum
        // at index 1 is the low byte of the sum of every other byte in the request.
        Assert.Equal((byte)'$', request[rev == 1 ? 62 : 63]);
        Assert.Equal((byte)(request.Where((_, i) => i != 1).Sum(b => b) & 0xFF), request[1]);
        Assert.Throws<ArgumentException>(() => codec.BuildRequest(1, new byte[codec.MaxRequestPayload + 1]));

        var ok = codec.ParseResponse(codec.BuildResponse(new byte[] { 7, 8 }, writePass: true));
        Assert.True(ok.ChecksumOk && ok.Accepted && ok.WriteAck && !ok.Nak);
        Assert.Equal(new byte[] { 7, 8 }, ok.Payload[..2]);
        var nak = codec.BuildResponse(new byte[] { 7 }, accepted: false);
        Assert.True(codec.ParseResponse(nak).Nak);
        // Flipping any covered byte, here index 5, breaks the checksum while the parse still
        // succeeds.
        nak[5] ^= 0xFF;
        Assert.False(codec.ParseResponse(nak).ChecksumOk);
    }

    [Fact]
    public void Hardware_values_are_normalized_before_hashing_and_smbios_tables_parse()
    {
        // Normalize maps the listed placeholder values to empty strings. It also collapses runs of
        // whitespace to single spaces, trims and uppercases, so "  abc \t def1 " becomes "ABC
        // DEF1".
        Assert.Equal("", HwHash.Normalize("To Be Filled By O.E.M."));
        Assert.Equal("", HwHash.Normalize("ABAB"));
        Assert.Equal("ABC DEF1", HwHash.Normalize("  abc \t def1 "));
        Assert.Null(HwHash.Wire("board", "0"));
        Assert.Equal(HwHash.Wire("board", "abc def1"), HwHash.Wire("board", "ABC  DEF1"));
        // File takes an extra input, and different values of it give different hashes for the same
        // component.
        Assert.NotEqual(HwHash.File("board", "ABC1", [1]), HwHash.File("board", "ABC1", [2]));

        var table = new List<byte>();
        var type1 = new byte[27];
        // This is an SMBIOS type 1 structure of length 27. Offset 7 points at string 1 for the
        // system serial, and offsets 8 to 23 hold the UUID bytes 1 to 16. In the UUID the first
        // three fields come out byte-reversed, as in 04030201-0605-0807, and the rest stay in
        // order.
        type1[0] = 0x01; type1[1] = 27; type1[7] = 1;
        for (var i = 0; i < 16; i++) type1[8 + i] = (byte)(i + 1);
        table.AddRange(type1);
        table.AddRange(Encoding.ASCII.GetBytes("SYS-123\0\0"));
        // This is a type 2 structure of length 8. Offsets 4, 5 and 7 point at strings 1, 2 and 3:
        // manufacturer, product and serial. The trailing space in "BRD-9 " is trimmed, and type
        // 127 ends the table.
        table.AddRange(new byte[] { 0x02, 8, 0, 0, 1, 2, 0, 3 });
        table.AddRange(Encoding.ASCII.GetBytes("Vendor\0Board X\0BRD-9 \0\0"));
        table.AddRange(new byte[] { 127, 4, 0, 0, 0, 0 });
        var info = SmbiosParser.Parse(table.ToArray());
        Assert.Equal(new SmbiosInfo("04030201-0605-0807-090A-0B0C0D0E0F10", "SYS-123", "BRD-9", "Vendor", "Board X"), info);
    }

    [Fact]
    public void Port_finder_resolves_links_and_recognises_boards()
    {
        var links = new Dictionary<string, string> { ["/sys/class/tty/ttyUSB0"] = "../../devices/usb1/1-1/tty/ttyUSB0", ["/sys/devices/usb1/1-1"] = "/sys/bus/x" };
        // The relative link is resolved against its own directory. The resolver reports no link
        // for the resulting parent, so the path is returned with "device" kept as written.
        Assert.Equal("/sys/devices/usb1/1-1/tty/ttyUSB0/device", DevicePortFinder.RealPath("/sys/class/tty/ttyUSB0/device", p => p == "/sys/devices/usb1/1-1" ? null : links.GetValueOrDefault(p)));
        // A link that points to itself must end in an IOException instead of looping forever.
        Assert.Throws<IOException>(() => DevicePortFinder.RealPath("/a", p => p == "/a" ? "/a" : null));

        Assert.Equal("SFPTotal Whistle", DevicePortFinder.MatchPnpId("FTDIBUS\\VID_0403+PID_6015+SFPTW1A"));
        Assert.Null(DevicePortFinder.MatchPnpId("USB\\VID_0403&PID_6010"));
        // The '+' form yields the serial without its final character, so SFPT-W01A gives SFPT-W01.
        // The '&' form gives null.
        Assert.Equal("SFPT-W01", DevicePortFinder.FtdiSerialFromInstance("VID_0403+PID_6001+SFPT-W01A"));
        Assert.Null(DevicePortFinder.FtdiSerialFromInstance("VID_0403&PID_6001&X"));

        // The vendor id 1027 is 0x0403 and the product id 24577 is 0x6001. The plist lists the
        // callout name, yet looking up the tty name of the same port still matches.
        var plist = "<plist><array><dict><key>idVendor</key><integer>1027</integer><key>idProduct</key><integer>24577</integer>"
                    + "<key>IORegistryEntryChildren</key><array><dict><key>IOCalloutDevice</key><string>/dev/cu.usbserial-1</string></dict></array></dict></array></plist>";
        var map = DevicePortFinder.ParseIoregPlist(plist);
        Assert.Equal("SFPTotal Whistle", DevicePortFinder.LookupMacPort(map, "/dev/tty.usbserial-1"));

        var identified = new Dictionary<string, string> { ["/dev/ttyUSB0"] = "SFPTotal Whistle", ["/dev/ttyUSB1"] = "CH347 UART" };
        string[] ports = ["/dev/ttyS0", "/dev/ttyUSB0", "/dev/ttyUSB1", "/dev/ttyACM0"];
        // With true the identified whistle port is chosen. With false on Linux, ttyACM0 is chosen,
        // passing over ttyS0 and both identified ports.
        Assert.Equal("/dev/ttyUSB0", DevicePortFinder.PickPortForKind(true, ports, identified));
        Assert.Equal("/dev/ttyACM0", DevicePortFinder.PickPortForKind(false, ports, identified, DevicePortFinder.HostOs.Linux));
    }

    [Fact]
    public void Driver_catalog_accepts_a_fresh_well_formed_catalog_only()
    {
        var now = DateTimeOffset.FromUnixTimeSeconds(1_800_000_000);
        // Each call builds a fresh catalog that passes validation, so each bad copy below differs
        // from a valid one by exactly one field.
        DeviceDriverCatalog Catalog() => new()
        {
            Schema = 1, Iss = DeviceDriverCatalog.Issuer, Iat = now.ToUnixTimeSeconds() - 60, Exp = now.ToUnixTimeSeconds() + 3600,
            Devices = [new DeviceDriverProfile { Kind = "cp2112", DocumentationUrl = "https://docs.example/cp2112", PackageIds = ["cp-vcp"] }],
            Packages = [new DeviceDriverPackage { Id = "cp-vcp", Name = "CP210x VCP", Version = "1", Url = "https://dl.example/cp.zip", DocumentationUrl = "https://docs.example/cp",
                Sha256 = new string('a', 64), Architectures = ["x64"], Size = 1000, Format = "zip", InstallMode = "inf", InstallerPath = "x64/*.inf" }],
        };
        Catalog().Validate(now);

        var expired = Catalog(); expired.Exp = now.ToUnixTimeSeconds() - 1;
        var escaping = Catalog(); escaping.Packages[0].InstallerPath = "../driver.inf";
        var plainHttp = Catalog(); plainHttp.Packages[0].Url = "http://dl.example/cp.zip";
        var dangling = Catalog(); dangling.Devices[0].PackageIds = ["other"];
        // The four copies are expired, have an installer path escaping the package, use a
        // plain-http download, or point a device at a missing package. Each must throw
        // InvalidDataException.
        foreach (var bad in new[] { expired, escaping, plainHttp, dangling })
            Assert.Throws<InvalidDataException>(() => bad.Validate(now));
    }
}
