/*
 * Drives an I²C bus through a CH347 bridge over either a HID or a bulk transport. Each public
 * operation builds one stream frame, sends it through Transfer under the shared lock and checks
 * the acknowledgement bytes at the start of the reply. BuildWrite and BuildWriteRead turn the
 * address and data into frame bytes, AppendOut splits them into chunks and Checked enforces the
 * size limit. Transfer picks the transport, wraps the frame for HID and first drains stale input
 * whenever _dirty is set. OpenAsync opens the bulk device, reads the firmware version and sends
 * the speed setting before any transfer.
 */
using CyroTo.Core.Hal;
using CyroTo.Core.Usb;

namespace CyroTo.Core.Devices.Bridges;

/// <summary>
/// I²C-мост CH347 (VID 0x1A86, PID 0x55DC). После байта номера отчёта идёт длина полезной
/// части (LE16), дальше кадр протокола. Запись/чтение передаются одной командой 0xAA целиком.
/// Все публичные операции сериализуются локом — канал один.
///
/// Два транспорта под одним протоколом: HID-отчёты и USB bulk.
/// </summary>
public sealed class Ch347I2cBus : II2cBus
{
    public const ushort VendorId = 0x1A86;
    public const ushort ProductIdHid = 0x55DC;
    /// <summary>Номер интерфейса I²C на чипе.</summary>
    public const int I2cInterface = 1;
    /// <summary>
    /// StmOut and StmIn carry a byte count in their low six bits, OR-ed in by AppendOut and
    /// BuildWriteRead, and StmSet carries the speed code the same way.
    /// </summary>
    private const byte CmdStream = 0xAA, StmStart = 0x74, StmStop = 0x75, StmOut = 0x80, StmIn = 0xC0, StmSet = 0x60, StmEnd = 0x00;
    private const byte CmdInfo = 0xCA;
    /// <summary>
    /// MaxChunk is the largest count that fits in those six bits. Checked applies MaxPacket to both
    /// the frame length and the expected reply length.
    /// </summary>
    private const int MaxChunk = 0x3F, MaxPacket = 0x1FE, ResponseTimeoutMs = 1000;

    // Альтернативные PID чипа.
    public const ushort ProductIdMode1 = 0x55DB, ProductIdMode3 = 0x55DD, ProductIdF = 0x55DE;
    private const byte EpOut = 0x06, EpIn = 0x86;

    /// <summary>
    /// Each constructor sets exactly one of these two fields, and the other stays null; every
    /// transport branch tests which one is present.
    /// </summary>
    private readonly IHidDevice? _hid;
    private readonly IUsbBulkDevice? _bulk;
    private I2cSpeed _speed;
    private readonly object _sync = new();
    /// <summary>
    /// Starts true, so the first Transfer drains any input left from before this instance was
    /// created.
    /// </summary>
    private bool _dirty = true;

    public Ch347I2cBus(IHidDevice hid, I2cSpeed initialSpeed = I2cSpeed.Standard100k)
    {
        _hid = hid; _speed = initialSpeed;
    }

    public Ch347I2cBus(IUsbBulkDevice bulk, I2cSpeed initialSpeed = I2cSpeed.Standard100k)
    {
        _bulk = bulk; _speed = initialSpeed;
    }

    public string Name => _hid is null ? "CH347 I2C (USB vendor)" : "CH347 I2C (USB-HID)";
    public int? FirmwareVersion { get; private set; }

    public Task OpenAsync(CancellationToken ct = default)
    {
        lock (_sync)
        {
            _bulk?.Open();   // для HID — no-op: соединение у слоя перечисления
            Drain();
            // Firmware version is the little-endian word at reply bytes 3–4, taken only when the
            // reply echoes CmdInfo. A missing or short reply leaves it null without failing the
            // open.
            var inf = Transfer([CmdInfo, 1, 0, 0], expectReply: true);
            if (inf is { Length: >= 5 } && inf[0] == CmdInfo) FirmwareVersion = inf[3] | (inf[4] << 8);
        }
        // The lock is released before this call, and SetSpeedAsync takes it again for its own
        // frame.
        return SetSpeedAsync(_speed, ct);
    }

    public Task CloseAsync(CancellationToken ct = default)
    {
        Release();
        return Task.CompletedTask;
    }

    public Task SetSpeedAsync(I2cSpeed speed, CancellationToken ct = default)
    {
        _speed = speed;
        // Maps the speed to the code OR-ed into StmSet: 20k→0, 400k→2, 750k→3, and anything else,
        // including 100k, →1.
        var s = speed switch
                {
                    I2cSpeed.Low20k => 0,
                    I2cSpeed.Fast400k => 2,
                    I2cSpeed.Fast750k => 3,
                    _ => 1      // 100k
                };
        lock (_sync) Transfer([CmdStream, (byte)(StmSet | s), StmEnd], expectReply: false);
        return Task.CompletedTask;
    }

    public Task WriteAsync(byte address7, ReadOnlyMemory<byte> data, CancellationToken ct = default)
    {
        var payload = data.ToArray();
        return Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            var packet = BuildWrite(address7, payload);
            lock (_sync)
            {
                var reply = Transfer(packet, expectReply: true);
                // The device returns one status byte per byte sent on the bus, and each must be 1.
                // Here that is the address byte plus every payload byte.
                CheckAcks(reply, 1 + payload.Length, address7, payload.Length == 0 ? "адрес" : "запись");
            }
        }, ct);
    }

    public Task<byte[]> WriteReadAsync(byte address7, ReadOnlyMemory<byte> write, int readCount, CancellationToken ct = default)
    {
        var writeBytes = write.ToArray();
        return Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            var packet = BuildWriteRead(address7, writeBytes, readCount);
            // With a sub-address, the acknowledged bytes are the write address, each write byte
            // and the read address (length + 2). Without one, only the read address is
            // acknowledged. The data starts right after them.
            var acks = writeBytes.Length == 0 ? 1 : writeBytes.Length + 2;
            lock (_sync)
            {
                var reply = Transfer(packet, expectReply: true);
                CheckAcks(reply, acks, address7, "чтение");
                // Example: one register byte and readCount 4 give acks 3, so the reply must hold
                // at least 7 bytes. The data is then taken from index 3.
                if (reply!.Length < acks + readCount)
                    throw new HardwareException($"CH347: чтение с 0x{(address7 << 1):X2} вернуло {reply.Length - acks} из {readCount} байт");
                return reply.AsSpan(acks, readCount).ToArray();
            }
        }, ct);
    }

    public ValueTask DisposeAsync()
    {
        Release();
        return ValueTask.CompletedTask;
    }

    private void Release()
    {
        _hid?.Dispose();
        _bulk?.Dispose();
    }

    static internal byte[] BuildWrite(byte address7, ReadOnlySpan<byte> data)
    {
        // Example: address7 0x50 with data [0x10, 0xAB] gives AA 74 82 A0 10 AB 75 00.
        var p = new List<byte>(data.Length + 16) { CmdStream, StmStart };
        var outBytes = new byte[1 + data.Length];
        outBytes[0] = (byte)(address7 << 1);
        data.CopyTo(outBytes.AsSpan(1));
        AppendOut(p, outBytes);
        p.Add(StmStop); p.Add(StmEnd);
        return Checked(p, outBytes.Length);
    }

    static internal byte[] BuildWriteRead(byte address7, ReadOnlySpan<byte> write, int readCount)
    {
        // The frame always contains at least the final bare StmIn, so a zero-byte read cannot be
        // expressed.
        if (readCount < 1) throw new HardwareException("CH347: длина чтения должна быть ≥ 1");
        var p = new List<byte>(write.Length + readCount / MaxChunk + 16) { CmdStream };
        var replyLength = 1;
        if (write.Length > 0)
        {
            var outBytes = new byte[1 + write.Length];
            outBytes[0] = (byte)(address7 << 1);
            write.CopyTo(outBytes.AsSpan(1));
            p.Add(StmStart);
            AppendOut(p, outBytes);
            // Only the sub-address path adds acknowledged bytes, counting the address and the
            // write bytes. The initial 1 counts the read-address byte added below.
            replyLength += outBytes.Length;
        }

        p.Add(StmStart);
        p.Add(StmOut | 1);
        p.Add((byte)((address7 << 1) | 1));
        // Counted StmIn chunks cover readCount − 1 bytes. replyLength still counts all readCount
        // bytes, so the bare StmIn that follows accounts for the last one. Example: readCount 70
        // gives C3F, C06, then C0.
        var remaining = readCount - 1;
        while (remaining > 0)
        {
            var n = Math.Min(MaxChunk, remaining);
            p.Add((byte)(StmIn | n));
            remaining -= n;
        }

        p.Add(StmIn);
        p.Add(StmStop); p.Add(StmEnd);
        return Checked(p, replyLength + readCount);
    }

    private static void AppendOut(List<byte> p, byte[] bytes)
    {
        // Example: 70 bytes become 0xBF followed by 63 bytes, then 0x87 followed by 7 bytes.
        for (var i = 0; i < bytes.Length; i += MaxChunk)
        {
            var n = Math.Min(MaxChunk, bytes.Length - i);
            p.Add((byte)(StmOut | n));
            p.AddRange(bytes.AsSpan(i, n).ToArray());
        }
    }

    private static byte[] Checked(List<byte> p, int replyLength)
    {
        // The request and the expected reply must each fit in 510 bytes, so one transaction is a
        // single report and a single read.
        if (p.Count > MaxPacket || replyLength > MaxPacket)
            throw new HardwareException($"CH347: транзакция не помещается в один HID-отчёт ({p.Count} / {replyLength} байт)");
        return p.ToArray();
    }

    private void CheckAcks(byte[]? reply, int acks, byte address7, string what)
    {
        // A missing reply marks the channel dirty, so the next Transfer discards whatever answer
        // arrives late.
        if (reply is null) { _dirty = true; throw new HardwareException($"CH347: нет ответа ({what}, адрес 0x{(address7 << 1):X2})"); }
        if (reply.Length < acks || Enumerable.Range(0, acks).Any(i => reply[i] != 1))
            throw new HardwareException($"CH347: {what} по адресу 0x{(address7 << 1):X2} не подтверждены (NACK)");
    }

    // Таймаут/потеря канала помечают канал грязным — следующая команда дренирует хвост.
    private byte[]? Transfer(byte[] packet, bool expectReply)
    {
        if (_dirty) { Drain(); _dirty = false; }
        if (_bulk is not null) return TransferBulk(packet, expectReply);
        // Byte 0 stays zero as the report number. Bytes 1–2 hold the frame length, little-endian.
        var report = new byte[3 + packet.Length];
        report[1] = (byte)packet.Length; report[2] = (byte)(packet.Length >> 8);
        packet.CopyTo(report, 3);
        if (!_hid!.WriteReport(report))
        {
            _dirty = true;
            throw new HardwareException("CH347: HID-канал потерян (запись отчёта)");
        }
        if (!expectReply) return null;
        var rsp = _hid.ReadReport(0, ResponseTimeoutMs);
        // A timeout or a truncated report marks the channel dirty and returns null. CheckAcks then
        // reports this as “no reply”.
        if (rsp is null || rsp.Length < 3) { _dirty = true; return null; }
        var len = rsp[1] | (rsp[2] << 8);
        // The declared length is clamped to the bytes actually received, so an oversized length
        // field cannot read past the report.
        return rsp.AsSpan(3, Math.Min(len, rsp.Length - 3)).ToArray();
    }

    // Bulk-транспорт: тот же кадр без HID-заголовка, ответ — содержимое одного bulk-чтения.
    private byte[]? TransferBulk(byte[] packet, bool expectReply)
    {
        try
        {
            _bulk!.BulkWrite(EpOut, packet, ResponseTimeoutMs);
            if (!expectReply) return null;
            var buf = new byte[512];
            var n = _bulk.BulkRead(EpIn, buf, ResponseTimeoutMs);
            return buf.AsSpan(0, n).ToArray();
        }
        catch (DeviceDetachedException) { throw; }
        catch (HardwareException) { _dirty = true; if (!expectReply) throw; return null; }
    }

    private void Drain()
    {
        if (_bulk is not null)
        {
            var buf = new byte[512];
            // Reads at most four buffers with a short 15 ms timeout. It stops on the first empty
            // read or error, so an idle device costs about one timeout.
            for (var i = 0; i < 4; i++)
            {
                try { if (_bulk.BulkRead(EpIn, buf, 15) <= 0) break; }
                catch (HardwareException) { break; }
            }
            return;
        }
        // Discards up to 16 pending HID reports and stops at the first read that times out.
        for (var i = 0; i < 16 && _hid!.ReadReport(0, timeoutMs: 15) is not null; i++) { }
    }
}
