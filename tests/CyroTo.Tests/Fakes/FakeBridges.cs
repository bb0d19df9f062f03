/*
 * In-memory models of the bridge chips the program drives. Each one turns its chip's wire format
 * into Start, Write, Read and Stop calls on a FakeModule, or into line steps of an I2cLineSlave,
 * and returns the replies through the interface's read side. Replies are queued while the write is
 * handled, so a read only yields data after the matching write. An empty queue gives null, 0, a
 * bare status or a TimeoutException, depending on the interface. Public fields such as Lost,
 * Silent, Detached, Stuck, Mute, IoStatus and WriteTimeouts let tests inject refused transfers,
 * missing replies and unplug exceptions.
 */
using System.Runtime.InteropServices;
using System.Text;
using CyroTo.Core.Hal;
using CyroTo.Core.Usb;

namespace CyroTo.Tests.Fakes;

/// <summary>CH347: the 0xAA stream (START, OUT n, IN n, STOP) over HID reports or bulk endpoints.</summary>
internal sealed class FakeCh347(FakeModule module) : IHidDevice, IUsbBulkDevice
{
    /// <summary>
    /// Holds the reply packets queued by Handle; ReadReport and BulkRead return them oldest first.
    /// </summary>
    private readonly Queue<byte[]> _replies = new();
    public bool Lost, Silent, Detached;

    public bool WriteReport(byte[] report)
    {
        if (Lost) return false;
        // A HID report carries a little-endian payload length in bytes 1–2, and the payload starts
        // at byte 3.
        Handle(report.AsSpan(3, report[1] | (report[2] << 8)));
        return true;
    }

    public byte[]? ReadReport(byte reportId, int timeoutMs) =>
        _replies.TryDequeue(out var r) ? [0, (byte)r.Length, (byte)(r.Length >> 8), .. r] : null;

    public bool SetFeature(byte[] report) => true;
    public byte[]? GetFeature(byte reportId) => null;
    public void Open() { }
    public int ControlTransfer(byte requestType, byte request, ushort value = 0, ushort index = 0, Span<byte> data = default) => 0;

    public void BulkWrite(byte endpoint, ReadOnlySpan<byte> data, int timeoutMs = 1000)
    {
        if (Detached) throw new DeviceDetachedException("CH347 unplugged");
        Handle(data);
    }

    public int BulkRead(byte endpoint, Span<byte> buffer, int timeoutMs = 1000)
    {
        if (Detached) throw new DeviceDetachedException("CH347 unplugged");
        if (!_replies.TryDequeue(out var r)) return 0;
        r.CopyTo(buffer);
        return r.Length;
    }

    private void Handle(ReadOnlySpan<byte> p)
    {
        if (Silent) return;
        // A packet starting with 0xCA gets a fixed five-byte reply and causes no bus traffic.
        if (p[0] == 0xCA)
        {
            _replies.Enqueue([0xCA, 0, 0, 0x34, 0x12]);
            return;
        }
        var reply = new List<byte>();
        var start = false;
        // Skips byte 0 and stops at the first 0x00 byte. 0x74 marks the next output byte as a
        // START address and 0x75 stops the bus. 0x80|n sends n bytes and adds a 1 for each ACK or
        // a 0 for each NACK. 0xC0|n reads n bytes, with n = 0 treated as one. For example, 0x74,
        // 0x82, 0xA0, 0x00 starts at address 0xA0, writes 0x00 and replies [1, 1] if both bytes
        // are acknowledged.
        for (var i = 1; i < p.Length && p[i] != 0x00; i++)
        {
            var c = p[i];
            if (c == 0x74) start = true;
            else if (c == 0x75) module.Stop();
            else if ((c & 0xC0) == 0x80)
            {
                for (var n = c & 0x3F; n > 0; n--, start = false)
                    reply.Add((byte)((start ? module.Start(p[++i]) : module.Write(p[++i])) ? 1 : 0));
            }
            else if ((c & 0xC0) == 0xC0)
            {
                for (var n = Math.Max(1, c & 0x3F); n > 0; n--) reply.Add(module.Read());
            }
        }
        // A reply is queued only when ACK bits or read data were produced.
        if (reply.Count > 0) _replies.Enqueue([.. reply]);
    }

    public void Dispose() { }
}

/// <summary>CP2112 (AN495): write / write-read requests, transfer status polling, forced reads of 61 bytes at most.</summary>
internal sealed class FakeCp2112(FakeModule module) : IHidDevice
{
    /// <summary>
    /// _read and _readPos hold the data latched by the last write-read, which 0x12 requests hand
    /// out. _ok is the last transfer's outcome, which status polls report.
    /// </summary>
    private readonly Queue<byte[]> _reports = new();
    private byte[] _read = [];
    private int _readPos;
    private bool _ok;
    public bool Lost, Stuck;

    /// <summary>
    /// Only a 0x06 feature report succeeds, and none while Lost.
    /// </summary>
    public bool SetFeature(byte[] report) => !Lost && report[0] == 0x06;
    public byte[]? GetFeature(byte reportId) => null;

    public bool WriteReport(byte[] r)
    {
        if (Lost) return false;
        switch (r[0])
        {
            // 0x14 writes r[2] bytes, starting at r[3], to address r[1], then stops.
            case 0x14:
                _ok = module.Start(r[1]) && r.Skip(3).Take(r[2]).All(module.Write);
                module.Stop();
                break;
            // 0x11 writes r[4] bytes starting at r[5], restarts with the read bit set, and latches
            // a big-endian r[2..3] count of bytes. A NACK leaves nothing to read.
            case 0x11:
                _ok = module.Start(r[1]) && r.Skip(5).Take(r[4]).All(module.Write) && module.Start((byte)(r[1] | 1));
                _read = _ok ? Enumerable.Range(0, (r[2] << 8) | r[3]).Select(_ => module.Read()).ToArray() : [];
                _readPos = 0;
                module.Stop();
                break;
            // 0x15 answers with a 0x16 report: 0x03 while Stuck, else 0x02, followed by 0x05 or
            // 0x00 from _ok.
            case 0x15:
                _reports.Enqueue([0x16, (byte)(Stuck ? 0x03 : 0x02), (byte)(_ok ? 0x05 : 0x00)]);
                break;
            // 0x17 clears Stuck only when r[1] is 0x01.
            case 0x17:
                Stuck &= r[1] != 0x01;
                break;
            case 0x12:
                // Hands out at most 61 latched bytes per report, also capped by the big-endian
                // count asked for and by what remains. For example, 100 latched bytes requested as
                // 100 come back as 61 and then 39.
                var count = Math.Min(61, Math.Min((r[1] << 8) | r[2], _read.Length - _readPos));
                _reports.Enqueue([0x13, 0x00, (byte)count, .. _read.AsSpan(_readPos, count)]);
                _readPos += count;
                break;
        }
        return true;
    }

    public byte[]? ReadReport(byte reportId, int timeoutMs) =>
        _reports.TryPeek(out var r) && r[0] == reportId ? _reports.Dequeue() : null;

    public void Dispose() { }
}

/// <summary>CP210x in USBXpress mode: 0xF0/0xF1 frames and the cage commands; bulk IN hands out at most 16 bytes a read.</summary>
internal sealed class FakeCp210x(FakeModule module) : IUsbBulkDevice
{
    /// <summary>
    /// _in holds bytes waiting for BulkRead. Powered and TxDisabled stay null until a cage command
    /// sets them.
    /// </summary>
    private readonly Queue<byte> _in = new();
    public bool Detached, Present = true;
    public bool? Powered, TxDisabled;

    public void Open() { }
    public int ControlTransfer(byte requestType, byte request, ushort value = 0, ushort index = 0, Span<byte> data = default) => 0;

    public void BulkWrite(byte endpoint, ReadOnlySpan<byte> d, int timeoutMs = 1000)
    {
        if (Detached) throw new DeviceDetachedException("CP210x unplugged");
        switch (d[0])
        {
            case 0xF0:
                // 0xF0 sends START to d[1], register d[2], then data from d[5] onward. The outcome
                // is discarded, and STOP always follows.
                _ = module.Start(d[1]) && module.Write(d[2]) && d[5..].ToArray().All(module.Write);
                module.Stop();
                break;
            // 0xF1 queues a big-endian d[3..4] count of bytes, read after a repeated START with
            // the read bit set. A NACK queues nothing.
            case 0xF1:
                if (module.Start(d[1]) && module.Write(d[2]) && module.Start((byte)(d[1] | 1)))
                    for (var n = (d[3] << 8) | d[4]; n > 0; n--) _in.Enqueue(module.Read());
                module.Stop();
                break;
            // Powered and TxDisabled become true only when d[1] is 0xFF; any other value makes
            // them false.
            case 0x10: Powered = d[1] == 0xFF; break;
            case 0x04: TxDisabled = d[1] == 0xFF; break;
            // 0x21 queues one presence byte and 0x41 queues two fixed bytes.
            case 0x21: _in.Enqueue((byte)(Present ? 1 : 0)); break;
            case 0x41: _in.Enqueue(0x02); _in.Enqueue(0x01); break;
        }
    }

    public int BulkRead(byte endpoint, Span<byte> buffer, int timeoutMs = 1000)
    {
        if (Detached) throw new DeviceDetachedException("CP210x unplugged");
        // Returns at most 16 bytes per read, so callers must loop to get longer replies.
        var n = Math.Min(16, Math.Min(buffer.Length, _in.Count));
        for (var i = 0; i < n; i++) buffer[i] = _in.Dequeue();
        return n;
    }

    public void Dispose() { }
}

/// <summary>FT232H in MPSSE mode: GPIO writes (START/STOP by the SDA edge while SCL is high), byte out, bits in, two status bytes per packet.</summary>
internal sealed class FakeFtdiMpsse(FakeModule module) : IUsbBulkDevice
{
    /// <summary>
    /// _scl and _sda are the last driven line levels, kept so GPIO writes can be checked for START
    /// and STOP edges. _ack is the acknowledge of the last byte written, and _out holds the bytes
    /// returned to the host.
    /// </summary>
    private readonly Queue<byte> _out = new();
    private bool _scl = true, _sda = true, _start, _ack;
    public bool Detached, Mute;
    public bool Idle => _scl && _sda;

    public void Open() { }
    public int ControlTransfer(byte requestType, byte request, ushort value = 0, ushort index = 0, Span<byte> data = default) => 0;

    public void BulkWrite(byte endpoint, ReadOnlySpan<byte> d, int timeoutMs = 1000)
    {
        if (Detached) throw new DeviceDetachedException("FT232H unplugged");
        for (var i = 0; i < d.Length;)
        {
            switch (d[i++])
            {
                // Skips 0x86, like 0x13 below, together with its two argument bytes.
                case 0x86: i += 2; break;
                case 0x80:
                    // The value is d[i] and the direction is d[i+1]. SCL is value bit 0. SDA
                    // counts as high when bit 1 is not an output or its value is high, so a
                    // released SDA reads high.
                    bool scl = (d[i] & 1) != 0, sda = (d[i + 1] & 2) == 0 || (d[i] & 2) != 0;
                    // SDA falling while SCL stays high arms a START for the next byte out. SDA
                    // rising while SCL stays high stops the bus.
                    if (scl && _scl && _sda && !sda) _start = true;
                    if (scl && _scl && !_sda && sda) module.Stop();
                    (_scl, _sda) = (scl, sda);
                    i += 2;
                    break;
                case 0x11:
                    // The length is little-endian and one less than the count, so 0x0000 sends one
                    // byte. The byte after a START goes to Start as the address.
                    var count = (d[i] | (d[i + 1] << 8)) + 1;
                    foreach (var b in d.Slice(i + 2, count))
                    {
                        _ack = _start ? module.Start(b) : module.Write(b);
                        _start = false;
                    }
                    i += 2 + count;
                    break;
                case 0x22:
                    // With d[i] of 0, this returns the ACK bit (0 for ACK, 1 for NACK); otherwise
                    // it returns a data byte from the module. Mute drops the reply.
                    if (!Mute) _out.Enqueue(d[i] == 0 ? (byte)(_ack ? 0 : 1) : module.Read());
                    i++;
                    break;
                case 0x13: i += 2; break;
            }
        }
    }

    public int BulkRead(byte endpoint, Span<byte> buffer, int timeoutMs = 1000)
    {
        if (Detached) throw new DeviceDetachedException("FT232H unplugged");
        // Each read begins with two fixed status bytes, followed by at most one queued byte.
        buffer[0] = 0x32;
        buffer[1] = 0x60;
        if (!_out.TryDequeue(out var b)) return 2;
        buffer[2] = b;
        return 3;
    }

    public void Dispose() { }
}

/// <summary>EZ programmer vendor requests: a three-byte header whose third byte is the status, then the data.</summary>
internal sealed class FakeEzCoding(FakeModule module) : IEzCodingTransport
{
    private byte[]? _response;
    public bool Lost;

    /// <summary>
    /// c[1] selects write (1) or read, c[2] is the device and c[3] the register. Writes send
    /// c[6..]; reads take a big-endian count from c[4..5] after a repeated START.
    /// </summary>
    public bool VendorOut(byte[] c)
    {
        if (Lost) return false;
        var ok = module.Start(c[2]) && module.Write(c[3]);
        byte[] data = [];
        if (c[1] == 1) ok = ok && c[6..].All(module.Write);
        else if (ok && module.Start((byte)(c[2] | 1))) data = Enumerable.Range(0, (c[4] << 8) | c[5]).Select(_ => module.Read()).ToArray();
        else ok = false;
        module.Stop();
        // The third header byte is the status: 0 on success, 1 on any NACK. Read data follows the
        // header.
        _response = [0, 0, (byte)(ok ? 0 : 1), .. data];
        return true;
    }

    /// <summary>
    /// Returns the last response whatever length is requested, and the same one again until the
    /// next VendorOut.
    /// </summary>
    public byte[]? VendorIn(int length) => _response;
    public void Dispose() { }
}

/// <summary>The modem lines of a COM port wired as Whistle wires them: RTS/DTR pull SCL/SDA low, CTS reads SDA inverted.</summary>
internal sealed class FakeSerialLines(I2cLineSlave slave) : ISerialLines
{
    private bool _rts, _dtr, _sda = true;
    /// <summary>
    /// Each change of RTS or DTR steps the slave once, with SCL and SDA being the inverse of RTS
    /// and DTR, and stores the SDA level the slave returns.
    /// </summary>
    public bool RtsEnable { get => _rts; set { _rts = value; _sda = slave.Step(!_rts, !_dtr); } }
    public bool DtrEnable { get => _dtr; set { _dtr = value; _sda = slave.Step(!_rts, !_dtr); } }
    /// <summary>
    /// True while SDA is low.
    /// </summary>
    public bool CtsHolding => !_sda;
}

/// <summary>
/// A synchronous bit-bang port with the Whistle wiring: each sample drives SCL (bit 2) and SDA (bit 4)
/// and CTS (bit 3) reads the SDA line back <see cref="Delay"/> samples later.
/// </summary>
internal sealed class FakeBitBangPort(I2cLineSlave slave) : IBitBangPort
{
    /// <summary>
    /// Delay is how many samples late SDA appears on CTS. With Looped false the slave is never
    /// stepped, and CTS reads 0 once the delay has passed.
    /// </summary>
    public int Delay = 2;
    public bool Looped = true, Opened;
    public byte Mask;
    public int Rate;

    public string Chip => "FT232R";
    public void Open(byte outputMask) => (Opened, Mask) = (true, outputMask);
    public void SetSampleRate(int samplesPerSecond) => Rate = samplesPerSecond;
    public byte[] Transfer(byte[] tx, CancellationToken ct = default) => BitBangLine.Run(slave, tx, Delay, Looped);
    public void Close() => Opened = false;
    public void Dispose() => Close();
}

internal static class BitBangLine
{
    public static byte[] Run(I2cLineSlave slave, byte[] tx, int delay, bool looped = true)
    {
        // Keeps each sample's SCL and SDA bits (0x14). When looped, it steps the slave and sets
        // bit 3 (0x08) if the slave reports SDA high.
        var line = tx.Select(s => (byte)((s & 0x14) | (looped && slave.Step((s & 4) != 0, (s & 16) != 0) ? 8 : 0))).ToArray();
        // Shifts the samples by delay and fills the first ones with 0x1C, meaning all three lines
        // high. With delay 2, outputs 0 and 1 are 0x1C and output 2 is line[0].
        return tx.Select((_, i) => i >= delay ? line[i - delay] : (byte)0x1C).ToArray();
    }
}

/// <summary>ftd2xx for one FT232R whose pins are the Whistle wiring; I/O statuses can be forced to "device not found".</summary>
internal sealed class FakeD2xx(I2cLineSlave slave) : ID2xxNativeApi
{
    private readonly Queue<byte> _rx = new();
    /// <summary>
    /// Write and Read return IoStatus even though data still moves. GetDeviceInfo puts Pid into the
    /// low 16 bits of the id it reports.
    /// </summary>
    public uint IoStatus, Type = 5, Pid = 0x6001;
    public byte? BitMode;

    public uint OpenEx(string arg, uint flags, out nint h) { h = 1; return 0; }
    public uint Close(nint h) => 0;
    public uint GetDeviceInfo(nint h, out uint type, out uint id, byte[] serial, byte[] description, nint reserved)
    {
        (type, id) = (Type, 0x04030000 | Pid);
        return 0;
    }
    public uint GetComPortNumber(nint h, out int com) { com = 3; return 0; }
    public uint ResetDevice(nint h) => 0;
    public uint Purge(nint h, uint mask) => 0;
    public uint SetUSBParameters(nint h, uint inSize, uint outSize) => 0;
    public uint SetLatencyTimer(nint h, byte ms) => 0;
    public uint SetTimeouts(nint h, uint readMs, uint writeMs) => 0;
    public uint SetBaudRate(nint h, uint baud) => 0;
    public uint SetBitMode(nint h, byte mask, byte mode) { BitMode = mode; return 0; }

    public uint Write(nint h, ref byte buffer, uint length, out uint written)
    {
        written = length;
        // Runs the written bytes through the line with a one-sample delay and queues the sampled
        // bytes for Read.
        foreach (var b in BitBangLine.Run(slave, MemoryMarshal.CreateSpan(ref buffer, (int)length).ToArray(), 1)) _rx.Enqueue(b);
        return IoStatus;
    }

    public uint Read(nint h, ref byte buffer, uint length, out uint read)
    {
        var span = MemoryMarshal.CreateSpan(ref buffer, (int)length);
        // Copies as many queued bytes as fit and sets read to that count, which may be zero.
        for (read = 0; read < length && _rx.TryDequeue(out var b); read++) span[(int)read] = b;
        return IoStatus;
    }
}

/// <summary>An SFP_Total board: ASCII commands ending in CR, hex dumps and the «>» prompt, QERR on demand.</summary>
internal sealed class FakeSfpTotalBoard(FakeModule module) : ITransport
{
    /// <summary>
    /// Each reply is split into two chunks, so callers must assemble a response over several reads.
    /// Reading from an empty queue throws TimeoutException.
    /// </summary>
    private readonly Queue<byte[]> _chunks = new();
    public List<string> Commands { get; } = [];
    public int WriteTimeouts;
    public string? QErr;
    /// <summary>
    /// The reply text for STATUS, ending with the prompt; tests may replace it.
    /// </summary>
    public string Status = "GBIC : 1\r\nSFP  : 0\r\nXFP  : 1\r\nQSFP : 1\r\nOSFP : 1\r\n>";
    public bool Opened;

    public Task OpenAsync(CancellationToken ct = default) { Opened = true; return Task.CompletedTask; }
    public Task CloseAsync(CancellationToken ct = default) { Opened = false; return Task.CompletedTask; }
    public Task DrainInputAsync(CancellationToken ct = default) { _chunks.Clear(); return Task.CompletedTask; }
    public void SetReadTimeout(int milliseconds) { }
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    public Task<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
    {
        if (!_chunks.TryDequeue(out var chunk)) throw new TimeoutException();
        chunk.CopyTo(buffer);
        return Task.FromResult(chunk.Length);
    }

    public Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken ct = default)
    {
        var cmd = Encoding.ASCII.GetString(data.Span).TrimEnd('\r');
        Commands.Add(cmd);
        // The command is recorded first, then WriteTimeouts of the writes throw without any reply.
        if (WriteTimeouts > 0)
        {
            WriteTimeouts--;
            throw new TimeoutException();
        }
        Reply(cmd);
        return Task.CompletedTask;
    }

    private void Reply(string cmd)
    {
        // Every reply echoes the command and ends with the prompt. While QErr is set the reply is
        // a QERR line, whatever the command.
        var text = new StringBuilder(cmd + "\r\n");
        if (QErr != null) text.Append("QERR:" + QErr + "\r\n>");
        else if (cmd == "STATUS") text.Append(Status);
        else if (cmd[0] is 'r' or 'w' or 'W')
        {
            // The r, w and W commands carry two-digit hex fields: device at 2, page at 4, offset
            // at 6, and count minus one at 8, so 0F means 16 bytes. Write data starts at 10.
            byte Hex(int at) => Convert.ToByte(cmd.Substring(at, 2), 16);
            byte device = Hex(2), page = Hex(4), offset = Hex(6);
            var count = Hex(8) + 1;
            // A nonzero page is selected first, by writing it to register 127 in a transfer of its
            // own.
            if (page != 0)
            {
                _ = module.Start(device) && module.Write(127) && module.Write(page);
                module.Stop();
            }
            var ok = module.Start(device) && module.Write(offset);
            if (cmd[0] == 'r' && ok && module.Start((byte)(device | 1)))
            {
                // Dumps 16 bytes per line. Each line starts with its first offset in hex and ends
                // with " |....".
                for (var i = 0; i < count; i++)
                    text.Append(i % 16 == 0 ? $"{offset + i:X2}:" : "").Append($" {module.Read():X2}").Append(i % 16 == 15 || i == count - 1 ? " |....\r\n" : "");
            }
            else if (cmd[0] != 'r')
            {
                // Sends count bytes from position 10, two hex digits each, without checking ACKs.
                for (var i = 0; i < count; i++) module.Write(Hex(10 + 2 * i));
            }
            module.Stop();
            text.Append('>');
        }
        else text.Append('>');
        var bytes = Encoding.ASCII.GetBytes(text.ToString());
        // Splits the reply into two halves, so it arrives over two reads.
        _chunks.Enqueue(bytes[..(bytes.Length / 2)]);
        _chunks.Enqueue(bytes[(bytes.Length / 2)..]);
    }
}
