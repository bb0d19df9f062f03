/*
 * Sends I2C writes and one-byte-sub-address reads to a vendor USB bridge. Each transaction is
 * packed into one control block and sent with VendorOut. The reply is then fetched with VendorIn,
 * and its third byte is checked as the status. Both operations copy the caller's data first, run
 * on the thread pool, and hold one lock across the out/in pair so that no reply is read in the
 * middle of another task's request. Opening and speed changes do nothing, while CloseAsync and
 * DisposeAsync both dispose the transport.
 */
using CyroTo.Core.Hal;
using CyroTo.Core.Usb;

namespace CyroTo.Core.Devices.Bridges;

/// <summary>
/// Транспорт «EZ CyroTo» поверх WinUSB-транспорта (<see cref="IEzCodingTransport"/>) —
/// вендорная аппаратная I2C-шина. Ответ устройства начинается с трёхбайтового заголовка:
/// запись проверяет статус-байт заголовка (ноль — успех), чтение отсекает заголовок перед данными.
/// </summary>
public sealed class EzCodingI2cBus : II2cBus
{
    private readonly IEzCodingTransport _t;
    /// <summary>
    /// Serializes each request/reply pair; without it a reply read by one task could answer another
    /// task's request.
    /// </summary>
    private readonly object _sync = new();

    private const byte Cmd = 0x01;
    private const byte OpRead = 0x00;
    private const byte OpWrite = 0x01;

    public EzCodingI2cBus(IEzCodingTransport transport) => _t = transport;

    public string Name => "EZ CyroTo (WinUSB I2C)";
    public Task OpenAsync(CancellationToken ct = default) => Task.CompletedTask;

    public Task CloseAsync(CancellationToken ct = default)
    {
        _t.Dispose();
        return Task.CompletedTask;
    }

    public Task SetSpeedAsync(I2cSpeed speed, CancellationToken ct = default) => Task.CompletedTask;

    public Task WriteAsync(byte address7, ReadOnlyMemory<byte> data, CancellationToken ct = default)
    {
        // Copied before Task.Run so the caller's memory may change once the call returns.
        var buf = data.ToArray();
        return Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            // Empty data sends nothing and completes without error, because the first byte is
            // needed as the sub-address.
            if (buf.Length == 0) return;
            // The 7-bit address becomes the 8-bit write form, e.g. 0x50 becomes 0xA0.
            var addrByte = (byte)((address7 << 1) & 0xFE);
            var sub = buf[0];
            // The first data byte is the sub-address and the rest is payload, with its length
            // big-endian in bytes 4 and 5; e.g. data 10 AA BB to address 0x50 gives 01 01 A0 10 00
            // 02 AA BB.
            var len = (ushort)(buf.Length - 1);
            var ctrl = new byte[6 + len];
            ctrl[0] = Cmd; ctrl[1] = OpWrite; ctrl[2] = addrByte; ctrl[3] = sub;
            ctrl[4] = (byte)(len >> 8); ctrl[5] = (byte)len;
            Array.Copy(buf, 1, ctrl, 6, len);
            lock (_sync)
            {
                if (!_t.VendorOut(ctrl))
                    throw new HardwareException($"EZ CyroTo: сбой канала при записи (0x{addrByte:X2} sub 0x{sub:X2})");
                var resp = _t.VendorIn(3);
                // A reply shorter than the three-byte header, or with a nonzero third byte, is
                // treated as not acknowledged.
                if (resp == null || resp.Length < 3 || resp[2] != 0x00)
                    throw new HardwareException($"EZ CyroTo: запись не подтверждена (NACK) на 0x{addrByte:X2} sub 0x{sub:X2}");
            }
        }, ct);
    }

    public Task<byte[]> WriteReadAsync(byte address7, ReadOnlyMemory<byte> write, int readCount, CancellationToken ct = default)
    {
        // Checked before Task.Run, so the exception comes from the call itself rather than from
        // the returned task.
        if (readCount < 1) throw new HardwareException("EZ CyroTo: длина чтения должна быть ≥ 1");
        var wbuf = write.ToArray();
        // Only one byte fits the sub-address slot; with no write bytes, sub-address 0 is sent.
        if (wbuf.Length > 1)
            throw new HardwareException("EZ CyroTo: суб-адрес чтения однобайтовый");
        return Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            var addrByte = (byte)((address7 << 1) & 0xFE);
            var sub = wbuf.Length > 0 ? wbuf[0] : (byte)0;
            // The read length is big-endian in the last two bytes, e.g. readCount 300 gives 0x01,
            // 0x2C.
            var ctrl = new byte[] { Cmd, OpRead, addrByte, sub, (byte)(readCount >> 8), (byte)readCount };
            // Three header bytes plus the data, e.g. 16 requested bytes means 19 expected.
            var respNeed = readCount + 3;
            lock (_sync)
            {
                if (!_t.VendorOut(ctrl))
                    throw new HardwareException($"EZ CyroTo: сбой канала при чтении (0x{addrByte:X2} sub 0x{sub:X2})");
                var resp = _t.VendorIn(respNeed);
                if (resp == null || resp.Length < respNeed || resp[2] != 0x00)
                    throw new HardwareException($"EZ CyroTo: чтение не подтверждено (NACK) на 0x{addrByte:X2} sub 0x{sub:X2}");
                var data = new byte[readCount];
                Array.Copy(resp, 3, data, 0, readCount); // отсечь заголовок ответа
                return data;
            }
        }, ct);
    }

    public ValueTask DisposeAsync()
    {
        _t.Dispose();
        return ValueTask.CompletedTask;
    }
}
