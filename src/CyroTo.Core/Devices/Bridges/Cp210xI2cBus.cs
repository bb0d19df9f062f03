/*
 * Drives I²C and SFP cage control through a CP210x bridge in USBXpress mode, using fixed-layout
 * command frames written to bulk OUT endpoint 2. Reads and status queries use the same sequence:
 * write a frame, sleep for a settle time that grows with the length, then poll bulk IN until data
 * arrives or EmptyReadLimit consecutive empty reads occur. Writes are fire-and-forget, followed by
 * a delay chosen by PostWriteDelayMs from the target and register. OpenAsync must run first: it
 * opens the device, sends two USBXpress control requests and applies the initial speed. Every bulk
 * exchange after opening runs under _sync, so frames and their replies never interleave.
 */
using CyroTo.Core.Hal;
using CyroTo.Core.Usb;

namespace CyroTo.Core.Devices.Bridges;

/// <summary>
/// I²C-мост CP210x в режиме USBXpress (VID 0x10C4 PID 0xEA61): команды идут BULK OUT EP2,
/// ответ читается BULK IN EP2. Чтение — кадр с адресом и длиной, пауза, затем BULK IN до
/// набора N байт; после записи выдерживается пауза на программирующий цикл.
/// </summary>
public sealed class Cp210xI2cBus : II2cBus, ICageControl
{
    /// <summary>GUID интерфейса устройства (WinUSB).</summary>
    public const string InterfaceGuid = "{3C5E1462-5695-4e18-876B-F3F3D08AAF18}";
    public const ushort VendorId = 0x10C4, ProductId = 0xEA61;

    /// <summary>
    /// 0x82 is endpoint 2 with the USB IN direction bit set.
    /// </summary>
    private const byte EndpointOut = 2, EndpointIn = 0x82;
    private const int ReportMax = 64;        // буфер ответа на служебную команду
    private const int EmptyReadLimit = 3;    // пустых чтений подряд до отказа при неполном чтении

    private const byte CmdReadI2c = 0xF1, CmdWriteI2c = 0xF0, CmdSetI2cRate = 0x02;
    private const byte CmdSetTxDis = 0x04, CmdSetPower = 0x10, CmdReadSfpPlugin = 0x21, CmdReadPort = 0x41;
    // Управляющий запрос USBXpress: vendor, host->device.
    private const byte UsbXpressReqType = 0x41, UsbXpressRequest = 0x02;

    private readonly IUsbBulkDevice _usb;
    private readonly I2cSpeed _initialSpeed;
    private readonly object _sync = new();

    // Пауза перед чтением ответа: база + доля на каждый байт.
    internal int ReadSettleMsBase { get; set; } = 3;
    internal double ReadSettleMsPerByte { get; set; } = 0.13;
    // Пауза на программирующий цикл.
    internal int EepromWriteDelayMs { get; set; } = 50;
    internal int RegWriteDelayMs { get; set; } = 3;

    public Cp210xI2cBus(IUsbBulkDevice usb, I2cSpeed initialSpeed = I2cSpeed.Standard100k)
    {
        _usb = usb;
        _initialSpeed = initialSpeed;
    }

    public string Name => "CP210x USBXpress (WinUSB I2C)";

    public Task OpenAsync(CancellationToken ct = default) => Task.Run(() =>
                                                             {
                                                                 _usb.Open();
                                                                 // The two control requests are sent in this order,
                                                                 // followed by the speed setting. All of this runs
                                                                 // outside _sync, which is safe only because nothing
                                                                 // else should use the device before the open
                                                                 // completes.
                                                                 _usb.ControlTransfer(UsbXpressReqType, UsbXpressRequest, 0x0002, 0, []);
                                                                 _usb.ControlTransfer(UsbXpressReqType, UsbXpressRequest, 0x0001, 0, []);
                                                                 ApplySpeed(_initialSpeed);
                                                             }, ct);

    public Task CloseAsync(CancellationToken ct = default)
    {
        _usb.Dispose();
        return Task.CompletedTask;
    }

    public Task SetSpeedAsync(I2cSpeed speed, CancellationToken ct = default) => Task.Run(() =>
                                                                                 {
                                                                                     lock (_sync) ApplySpeed(speed);
                                                                                 }, ct);

    public Task WriteAsync(byte address7, ReadOnlyMemory<byte> data, CancellationToken ct = default)
    {
        var payload = data.ToArray();
        return Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            // An empty payload returns without touching the bus, so this bridge cannot do an
            // address-only probe write.
            if (payload.Length == 0) return;
            // The first payload byte goes into the register field, and the data length is
            // big-endian in bytes 3–4. Example: address7 0x50 with [0x10, 1, 2, 3, 4] gives F0 A0
            // 10 00 04 01 02 03 04 and a 50 ms EEPROM delay.
            var w8 = (byte)((address7 << 1) & 0xFE);
            var firstReg = payload[0];
            var dataLen = payload.Length - 1;
            var frame = new byte[5 + dataLen];
            frame[0] = CmdWriteI2c;
            frame[1] = w8;
            frame[2] = firstReg;
            frame[3] = (byte)(dataLen >> 8);
            frame[4] = (byte)dataLen;
            Array.Copy(payload, 1, frame, 5, dataLen);
            lock (_sync)
            {
                _usb.BulkWrite(EndpointOut, frame);
                Sleep(PostWriteDelayMs(w8, firstReg, dataLen));
            }
        }, ct);
    }

    public Task<byte[]> WriteReadAsync(byte address7, ReadOnlyMemory<byte> write, int readCount, CancellationToken ct = default)
    {
        if (readCount < 1) throw new HardwareException("CP210x: длина чтения должна быть ≥ 1");
        var writeBytes = write.ToArray();
        // The frame has a single register byte, so at most one sub-address byte fits; without one,
        // register 0 is read.
        if (writeBytes.Length > 1) throw new HardwareException("CP210x: суб-адрес чтения однобайтовый");
        return Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            var r8 = (byte)((address7 << 1) & 0xFE);
            var target = writeBytes.Length == 0 ? (byte)0 : writeBytes[0];
            // The frame reserves readCount zero bytes after the 5-byte header.
            var frame = new byte[5 + readCount];
            frame[0] = CmdReadI2c;
            frame[1] = r8;
            frame[2] = target;
            frame[3] = (byte)(readCount >> 8);
            frame[4] = (byte)readCount;
            var result = new byte[readCount];
            lock (_sync)
            {
                _usb.BulkWrite(EndpointOut, frame);
                Sleep(ReadSettleMsBase + (int)Math.Ceiling(readCount * ReadSettleMsPerByte));
                var received = 0;
                var emptyReads = 0;
                // The empty-read counter resets whenever data arrives. The loop gives up only
                // after three empty reads in a row, with a 2 ms pause after each.
                while (received < readCount && emptyReads < EmptyReadLimit)
                {
                    var n = _usb.BulkRead(EndpointIn, result.AsSpan(received, readCount - received));
                    if (n > 0)
                    {
                        received += n;
                        emptyReads = 0;
                    }
                    else
                    {
                        emptyReads++;
                        Sleep(2);
                    }
                }
                if (received < readCount)
                    throw new HardwareException($"CP210x: чтение вернуло {received} из {readCount} байт (0x{r8:X2} reg 0x{target:X2}) — модуль не ответил");
            }
            return result;
        }, ct);
    }

    public Task SetPowerAsync(bool on, CancellationToken ct = default) => Task.Run(() =>
    {
        ct.ThrowIfCancellationRequested();
        // 0xFF switches power on and 0x00 switches it off. The three trailing zero bytes pad the
        // frame to the 5-byte command layout.
        lock (_sync) _usb.BulkWrite(EndpointOut, [CmdSetPower, on ? (byte)0xFF : (byte)0x00, 0x00, 0x00, 0x00]);
    }, ct);

    public Task SetTxDisableAsync(bool disable, CancellationToken ct = default) => Task.Run(() =>
    {
        ct.ThrowIfCancellationRequested();
        lock (_sync) _usb.BulkWrite(EndpointOut, [CmdSetTxDis, disable ? (byte)0xFF : (byte)0x00, 0x00, 0x00, 0x00]);
    }, ct);

    public Task<CageStatus> ReadStatusAsync(CancellationToken ct = default) => Task.Run(() =>
    {
        ct.ThrowIfCancellationRequested();
        lock (_sync)
        {
            // The port state and the plug-in state come from two separate command round trips,
            // both made under one lock.
            var st = ReadCommand(CmdReadPort, 5);
            var sfp = ReadCommand(CmdReadSfpPlugin, 1);
            var sfpPresent = sfp.Length >= 1 && (sfp[0] & 0x01) != 0;
            var moduleTemperature = st.Length >= 1 && (st[0] & 0x02) != 0;
            var tosa = st.Length >= 1 && (st[0] & 0x04) != 0;
            var rosa = st.Length >= 2 && (st[1] & 0x01) != 0;
            // ReadCommand pads missing bytes with zeros, so with no reply every flag is false
            // except rx, which comes out true.
            var rx = st.Length >= 2 && (st[1] & 0x04) == 0;    // бит 2 инвертирован
            return new CageStatus(sfpPresent, rx, tosa, moduleTemperature, rosa);
        }
    }, ct);

    /// <summary>Служебная команда мосту и чтение её ответа длиной len байт (недостающее — нули).</summary>
    private byte[] ReadCommand(byte cmd, int len)
    {
        // The length goes big-endian into bytes 3–4, bytes 1–2 stay zero, and len zero bytes
        // follow.
        var frame = new byte[5 + len];
        frame[0] = cmd;
        frame[3] = (byte)(len >> 8);
        frame[4] = (byte)len;
        _usb.BulkWrite(EndpointOut, frame);
        Sleep(ReadSettleMsBase + (int)Math.Ceiling(len * ReadSettleMsPerByte));
        var buf = new byte[ReportMax];
        var n = 0;
        var emptyReads = 0;
        // Stops at the first non-empty read, even if it is shorter than len. The reply is taken
        // from that single read only.
        while (n <= 0 && emptyReads < EmptyReadLimit)
        {
            n = _usb.BulkRead(EndpointIn, buf);
            if (n <= 0)
            {
                emptyReads++;
                Sleep(2);
            }
        }
        var r = new byte[len];
        // Math.Max guards against a negative count, and the copy is capped at len. Any bytes not
        // received stay zero.
        Array.Copy(buf, r, Math.Min(len, Math.Max(n, 0)));
        return r;
    }

    public ValueTask DisposeAsync()
    {
        _usb.Dispose();
        return ValueTask.CompletedTask;
    }

    // 100 кГц — частота моста по умолчанию, её не задаём; 400k/750k ограничены 340 кГц.
    private void ApplySpeed(I2cSpeed speed)
    {
        var khz = speed switch
                  {
                      I2cSpeed.Low20k => 20.0,
                      I2cSpeed.Standard100k => 100.0,
                      I2cSpeed.Fast400k => 340.0,
                      I2cSpeed.Fast750k => 340.0,
                      _ => 100.0
                  };
        // Only 100 kHz skips the rate command, because that is the bridge default. 340 kHz and 20
        // kHz are written.
        if (Math.Abs(khz - 100.0) < 0.5) return;
        var rate = RateRegister(khz);
        _usb.BulkWrite(EndpointOut, [CmdSetI2cRate, rate, 0x00, 0x00, 0x00]);
    }

    static internal byte RateRegister(double khz)
    {
        // rate(khz) = 1948.8925 − 3740.258k + 3193.1628k² − 1546.1892k³ + 445.51813k⁴
        //           − 72.04115k⁵ + 5.073804k⁶, k = log₁₀(khz).
        double[] c = [1948.8925, -3740.258, 3193.1628, -1546.1892, 445.51813, -72.04115, 5.073804];
        var k = Math.Log10(khz);
        var v = 0.0;
        // Sums c[i]·k^i for i from 0 to 6, rounds to the nearest integer and keeps its low 8 bits
        // as the rate byte.
        for (var i = 0; i < c.Length; i++) v += c[i] * Math.Pow(k, i);
        return (byte)((int)Math.Round(v) & 0xFF);
    }

    // Короткая пауза — для записи управляющих регистров, длинная — для записи EEPROM.
    private int PostWriteDelayMs(byte slave, int reg, int length) =>
        slave switch
        {
            0xA2 => reg is >= 123 and <= 127 ? RegWriteDelayMs : EepromWriteDelayMs,
            0xA0 => (reg is >= 123 and <= 126 && length == 4) || (reg == 126 && length == 1) ? RegWriteDelayMs : EepromWriteDelayMs,
            _ => length is 1 or 4 ? RegWriteDelayMs : EepromWriteDelayMs
        };

    /// <summary>
    /// Zero or negative durations skip the call entirely.
    /// </summary>
    private static void Sleep(int ms) { if (ms > 0) Thread.Sleep(ms); }
}
