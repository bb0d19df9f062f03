using CyroTo.Core.Hal;
using CyroTo.Core.Usb;

namespace CyroTo.Core.Devices.Bridges;

/// <summary>
/// Whistle (и любой FT232H в режиме MPSSE) как I2C-мост напрямую через libusb, без
/// драйвера VCP/D2XX. По FTDI AN_255 / AN_178: шина собирается из MPSSE-команд,
/// а ACK читается с командой 0x87 «сброс буфера приёма в хост».
/// Требует драйвера WinUSB на порт устройства и проверки перемычки 3.3 В на плате.
/// Бит-банг по COM (<see cref="WhistleI2cBus"/>) остаётся запасным вариантом.
/// </summary>
public sealed class FtdiMpsseI2cBus : II2cBus
{
    public const ushort VendorId = 0x0403;
    public const ushort ProductId = 0x6014;

    private const byte EndpointOut = 0x02;
    private const byte EndpointIn = 0x81;
    private const byte CtrlType = 0x40;
    private const byte SioReset = 0x00, SioSetBitmode = 0x0B, SioSetLatency = 0x09;
    private const byte BitmodeMpsse = 0x02;

    // MPSSE-команды (FTDI AN_108)
    private const byte DisableClkDiv5 = 0x8A;
    private const byte DisableAdaptive = 0x97;
    private const byte Enable3Phase = 0x8D;
    private const byte SetClkDivisor = 0x86;
    private const byte SetDataBitsLow = 0x80;
    private const byte ClockBytesOut = 0x11;
    private const byte ClockBitsOut = 0x13;
    private const byte ClockBitsIn = 0x22;
    private const byte SendImmediate = 0x87;

    private readonly IUsbBulkDevice _usb;
    private I2cSpeed _speed;
    private bool _opened;

    /// <summary>
    /// A fixed warning, reported whenever this bus is used.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; } = ["check-3v3-jumper"];

    public FtdiMpsseI2cBus(IUsbBulkDevice usb, I2cSpeed initialSpeed = I2cSpeed.Standard100k)
    {
        _usb = usb;
        _speed = initialSpeed;
    }

    public string Name => "FTDI FT232H I2C (MPSSE, libusb)";

    public Task OpenAsync(CancellationToken ct = default)
    {
        _usb.Open();
        // Order: reset, set latency, clear the bit mode, then enter MPSSE. The bitmode value
        // carries the mode in its high byte and the pin mask (0) in its low byte.
        _usb.ControlTransfer(CtrlType, SioReset);                                // reset
        _usb.ControlTransfer(CtrlType, SioSetLatency, 2);                        // latency timer 2 мс
        _usb.ControlTransfer(CtrlType, SioSetBitmode, 0x00);                     // сброс бит-режима
        _usb.ControlTransfer(CtrlType, SioSetBitmode, (BitmodeMpsse << 8) | 0x00);
        var div = Divisor(_speed);
        var init = new List<byte>
        {
            DisableClkDiv5, DisableAdaptive, Enable3Phase,                       // без DIV5 и адаптивного такта, 3-фазный такт
            SetClkDivisor, (byte)(div & 0xFF), (byte)(div >> 8),                 // делитель тактовой
            SetDataBitsLow, 0b0000_0011, 0b0000_0011,                            // SCL/SDA как выход, оба высокие
        };
        _usb.BulkWrite(EndpointOut, init.ToArray());
        _opened = true;
        return Task.CompletedTask;
    }

    public Task CloseAsync(CancellationToken ct = default)
    {
        _opened = false;
        _usb.Dispose();
        return Task.CompletedTask;
    }

    public Task SetSpeedAsync(I2cSpeed speed, CancellationToken ct = default)
    {
        _speed = speed;
        // When the bus is closed, the speed is only stored and is applied by the next OpenAsync.
        if (_opened)
        {
            var div = Divisor(speed);
            _usb.BulkWrite(EndpointOut, [SetClkDivisor, (byte)(div & 0xFF), (byte)(div >> 8)]);
        }
        return Task.CompletedTask;
    }

    private static ushort Divisor(I2cSpeed speed)
    {
        var hz = speed switch
        {
            I2cSpeed.Low20k => 20_000,
            I2cSpeed.Standard100k => 100_000,
            I2cSpeed.Fast400k => 400_000,
            I2cSpeed.Fast750k => 750_000,
            _ => 100_000,
        };
        // 3-фазная передача без DIV5: f = 60 МГц / ((1 + divisor) × 3).
        return (ushort)Math.Clamp((int)Math.Round(60_000_000.0 / (3 * hz)) - 1, 0, 0xFFFF);
    }

    public Task WriteAsync(byte address7, ReadOnlyMemory<byte> data, CancellationToken ct = default)
    {
        Start();
        // A NACK on any byte sends STOP and throws, so later bytes are not sent.
        WriteByteExpectAck((byte)(address7 << 1));            // адрес + бит записи 0
        foreach (var b in data.Span)
            WriteByteExpectAck(b);
        Stop();
        return Task.CompletedTask;
    }

    public Task<byte[]> WriteReadAsync(byte address7, ReadOnlyMemory<byte> write, int readCount, CancellationToken ct = default)
    {
        Start();
        WriteByteExpectAck((byte)(address7 << 1));            // запись: адрес + бит записи 0
        foreach (var b in write.Span)
            WriteByteExpectAck(b);
        Start();                                              // повторный старт
        WriteByteExpectAck((byte)((address7 << 1) | 1));      // адрес + бит чтения 1
        var result = new byte[readCount];
        for (var i = 0; i < readCount; i++)
            result[i] = ReadByte(ackAfter: i < readCount - 1);
        Stop();
        return Task.FromResult(result);
    }

    public ValueTask DisposeAsync()
    {
        _usb.Dispose();
        return ValueTask.CompletedTask;
    }

    // -- низкоуровневые I2C-примитивы поверх MPSSE-команд ----------------------------

    private void Start()
    {
        // SDA→1, SCL→1 (и оба в выходе; для повторного старта), затем SDA→0, затем SCL→0.
        _usb.BulkWrite(EndpointOut, [SetDataBitsLow, 0b0000_0011, 0b0000_0011, SetDataBitsLow, 0b0000_0001, 0b0000_0011, SetDataBitsLow, 0b0000_0000, 0b0000_0011]);
    }

    private void Stop()
    {
        // SDA→0, SCL→1, SDA→1.
        _usb.BulkWrite(EndpointOut,
        [
            SetDataBitsLow, 0b0000_0000, 0b0000_0011,
            SetDataBitsLow, 0b0000_0001, 0b0000_0011,
            SetDataBitsLow, 0b0000_0011, 0b0000_0011,
        ]);
    }

    private void WriteByteExpectAck(byte value)
    {
        // A length field of 0x0000 means one byte.
        _usb.BulkWrite(EndpointOut, [ClockBytesOut, 0x00, 0x00, value]);
        // Перевод SDA в вход и чтение ровно одного бита одной пачкой.
        _usb.BulkWrite(EndpointOut, [SetDataBitsLow, 0b0000_0000, 0b0000_0001, ClockBitsIn, 0x00, SendImmediate]);
        var status = ReadDataByte();
        // SDA is driven again: high with SCL low.
        _usb.BulkWrite(EndpointOut, [SetDataBitsLow, 0b0000_0010, 0b0000_0011]);
        // A set bit is a NACK.
        if ((status & 0x01) != 0)
        {
            Stop();
            throw new HardwareException("I2C: устройство не подтвердило байт (NACK)");
        }
    }

    private byte ReadByte(bool ackAfter)
    {
        // SDA в вход, чтение восьми бит.
        _usb.BulkWrite(EndpointOut, [SetDataBitsLow, 0b0000_0000, 0b0000_0001, ClockBitsIn, 0x07, SendImmediate]);
        var value = ReadDataByte();
        // SDA снова выход, один бит: 0 — ACK, 1 — NACK.
        _usb.BulkWrite(EndpointOut, [SetDataBitsLow, 0b0000_0000, 0b0000_0011, ClockBitsOut, 0x00, ackAfter ? (byte)0x00 : (byte)0x80]);
        return value;
    }

    // Каждый пакет FTDI начинается с двух статус-байтов; ждём пакет, в котором после них есть данные.
    private byte ReadDataByte()
    {
        Span<byte> buf = stackalloc byte[512];
        // Packets carrying only the two status bytes are skipped. After 50 such reads the call
        // fails.
        for (var attempt = 0; attempt < 50; attempt++)
        {
            if (_usb.BulkRead(EndpointIn, buf) > 2)
                return buf[2];
        }
        throw new HardwareException("FTDI MPSSE: данные не получены (только статус-байты)");
    }
}
