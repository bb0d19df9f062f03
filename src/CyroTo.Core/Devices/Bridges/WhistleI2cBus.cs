/*
 * Drives I2C in software by switching two modem-control outputs of a serial port for SCL and SDA
 * and sampling a status input for SDA. Every line change is followed by a busy-wait delay, and
 * that delay sets the bit rate. Transactions run on the thread pool and are composed from Start,
 * ReStart, SendByte, ReadByte and Stop in normal I2C order, with Stop issued in a finally block.
 * Speed requests are ignored. Open, close and dispose are passed to the line object only when it
 * also implements ITransport or IAsyncDisposable.
 */
using CyroTo.Core.Hal;

namespace CyroTo.Core.Devices.Bridges;

/// <summary>
/// Программная I2C-шина, работающая поверх линий DTR (SDA), RTS (SCL) и CTS (SDA-вход) любого последовательного
/// порта (<see cref="ISerialLines"/>).
/// </summary>
public sealed class WhistleI2cBus : II2cBus
{
    /// <summary>
    /// With this delay SendByte spends at least four delays per bit, about 800 µs, so SCL runs near
    /// 1.25 kHz or slower.
    /// </summary>
    public const double DefaultDelayMicroseconds = 200;

    private readonly ISerialLines _lines;
    private readonly double _delayUs;

    public WhistleI2cBus(ISerialLines lines, double delayMicroseconds = DefaultDelayMicroseconds)
    {
        _lines = lines;
        _delayUs = delayMicroseconds;
    }

    public string Name => "Whistle (bit-bang I2C по COM)";
    public IReadOnlyList<string> Warnings { get; } = ["whistle-blind-read"];

    /// <summary>
    /// When the line object is not an ITransport, nothing is opened here.
    /// </summary>
    public Task OpenAsync(CancellationToken ct = default) => _lines is ITransport transport
        ? transport.OpenAsync(ct)
        : Task.CompletedTask;

    public Task CloseAsync(CancellationToken ct = default) => _lines is ITransport transport
        ? transport.CloseAsync(ct)
        : Task.CompletedTask;

    public Task SetSpeedAsync(I2cSpeed speed, CancellationToken ct = default) => Task.CompletedTask;

    public Task WriteAsync(byte address7, ReadOnlyMemory<byte> data, CancellationToken ct = default)
    {
        var buf = data.ToArray();
        return Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            var addrByte = (byte)((address7 << 1) & 0xFE);
            if (buf.Length == 0)
            {
                // Проба присутствия: только адрес записи, устройство должно ответить ACK.
                Start();
                var nack = SendByte(addrByte);
                Stop();
                // Stop has already been sent, so the bus is released before a missing ACK is
                // reported.
                if (nack) throw new HardwareException($"Нет ACK от устройства 0x{addrByte:X2} (ACK-опрос)");
                return;
            }
            Start();
            // The finally block sends Stop after any NACK exception, leaving both lines released
            // high.
            try
            {
                if (SendByte(addrByte)) throw new HardwareException($"Модуль не ответил (NACK) на адрес записи 0x{addrByte:X2}");
                for (var i = 0; i < buf.Length; i++)
                    if (SendByte(buf[i])) throw new HardwareException($"Модуль не ответил (NACK) на байте записи #{i}");
            }
            finally { Stop(); }
        }, ct);
    }

    public Task<byte[]> WriteReadAsync(byte address7, ReadOnlyMemory<byte> write, int readCount, CancellationToken ct = default)
    {
        var wbuf = write.ToArray();
        return Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            // For example, address 0x50 gives 0xA0 for writing and 0xA1 for reading.
            var writeAddr = (byte)((address7 << 1) & 0xFE);
            var readAddr = (byte)((address7 << 1) | 1);
            Start();
            try
            {
                if (SendByte(writeAddr)) throw new HardwareException($"Модуль не ответил (NACK) на адрес 0x{writeAddr:X2}");
                for (var i = 0; i < wbuf.Length; i++)
                    if (SendByte(wbuf[i])) throw new HardwareException($"Модуль не ответил (NACK) на слово-адрес #{i}");
                // A repeated start moves from the word-address write to the read without releasing
                // the bus in between.
                ReStart();
                if (SendByte(readAddr)) throw new HardwareException($"Модуль не ответил (NACK) на адрес чтения 0x{readAddr:X2}");
                // A readCount of 0 returns an empty array once the read address is acknowledged; a
                // negative count throws when the array is allocated.
                var result = new byte[readCount];
                for (var i = 0; i < readCount; i++)
                    result[i] = ReadByte(ackAfter: i < readCount - 1);
                return result;
            }
            finally { Stop(); }
        }, ct);
    }

    public ValueTask DisposeAsync() => _lines is IAsyncDisposable disposable ? disposable.DisposeAsync() : ValueTask.CompletedTask;

    // -- тактовый примитив ------------------------------------------------------------

    private void Delay() => BusyWait.ForMicroseconds(_delayUs);

    // Линии инвертированы: включённый RTS/DTR тянет SCL/SDA вниз.
    private void SclHigh()
    {
        _lines.RtsEnable = false;
        Delay();
    }

    private void SclLow()
    {
        _lines.RtsEnable = true;
        Delay();
    }

    private void SdaHigh()
    {
        _lines.DtrEnable = false;
        Delay();
    }

    private void SdaLow()
    {
        _lines.DtrEnable = true;
        Delay();
    }

    /// <summary>
    /// CTS is read inverted too, so true here means SDA was seen high, which SendByte treats as
    /// NACK.
    /// </summary>
    private bool ReadSda() => !_lines.CtsHolding;

    // -- пакет: старт/стоп и побитовые команды ---------------------------------------

    private void Start()
    {
        // Both lines are raised, with extra delays, so the bus is idle before SDA falls while SCL
        // is high, which marks the start.
        SdaHigh();
        SclHigh();
        Delay();
        SdaHigh();
        SclHigh();
        Delay();
        SdaLow();
        Delay();
        SclLow();
    }

    // Повторный старт: SDA и SCL вверх, затем спад SDA при поднятом SCL.
    private void ReStart()
    {
        SdaHigh();
        SclHigh();
        Delay();
        SdaLow();
        Delay();
        SclLow();
    }

    private void Stop()
    {
        // SCL is still low from the last clock, so pulling SDA low first and then raising SCL and
        // SDA in turn gives a rising SDA edge with SCL high, the stop condition.
        SdaLow();
        Delay();
        SclHigh();
        SdaHigh();
    }

    private bool SendByte(int value)
    {
        // Bits go out most significant first, and SDA changes only while SCL is low; e.g. 0xA0
        // goes out as 1,0,1,0,0,0,0,0.
        for (var i = 7; i >= 0; i--)
        {
            if (((value >> i) & 1) == 1) SdaHigh();
            else SdaLow();
            SclHigh();
            Delay();
            SclLow();
        }

        SclLow();
        // SDA is released so the device can pull it low for ACK, and it is sampled after SCL
        // rises.
        SdaHigh();
        SclHigh();
        Delay();
        var nack = ReadSda();
        SclLow();
        return nack; // True = устройство не ответило подтверждением
    }

    private byte ReadByte(bool ackAfter)
    {
        var value = 0;
        // SDA is released so the device drives it; bits shift in most significant first.
        SdaHigh();
        for (var i = 0; i < 8; i++)
        {
            SclHigh();
            Delay();
            value = (value << 1) | (ReadSda() ? 1 : 0);
            SclLow();
        }

        if (ackAfter)
        {
            SdaLow(); // подтверждение — ведущий удерживает SDA низким
            SclHigh();
            Delay();
            SclLow();
        }
        else
        {
            // Leaving SDA high during the ninth clock is the NACK that ends a read.
            SdaHigh();
            SclHigh();
            Delay();
            SclLow();
        }

        // SDA is released again so that the next step starts from a high level.
        SdaHigh();
        return (byte)value;
    }
}
