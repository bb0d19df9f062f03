/*
 * Runs each I2C transaction as a single buffered exchange with a synchronous bit-bang port. A
 * BitBangI2cFrame is filled with start, byte, read and stop steps and sent whole through Transfer.
 * The returned samples are then looked up by step index for ACKs and data, shifted by an offset.
 * Opening sets the sample rate, sends a recovery frame, and sends a loopback stream whose reply
 * gives that offset. A flag set around each transfer makes the next frame begin with recovery if a
 * transfer threw.
 */
using CyroTo.Core.Hal;
using CyroTo.Core.Usb;

namespace CyroTo.Core.Devices.Bridges;

/// <summary>
/// I2C-мастер Whistle поверх синхронного bit-bang чипа (<see cref="IBitBangPort"/>): пакет шины
/// собирается в один заранее рассчитанный поток кадров (<see cref="BitBangI2cFrame"/>), передаётся
/// за один обмен, а ACK и данные читаются из сэмплов ответа со смещением, измеренным петлёй
/// DTR→CTS при открытии.
/// </summary>
public sealed class WhistleSyncI2cBus : II2cBus
{
    /// <summary>
    /// SCL is kept between 10 and 100 kHz, and every setter passes through ClampKhz.
    /// </summary>
    public const int MinSclKhz = 10;
    public const int MaxSclKhz = 100;
    public const int DefaultSclKhz = 10;

    private readonly IBitBangPort _port;
    private int _sclKhz;
    /// <summary>
    /// Set only by OpenAsync; every later Sda and Byte lookup uses it to line up the reply with the
    /// sent stream.
    /// </summary>
    private int _offset;
    private bool _open;
    /// <summary>
    /// True while a transfer is in flight; if Transfer throws it stays true, so NewFrame adds
    /// recovery to the next frame.
    /// </summary>
    private bool _needRecover;

    public WhistleSyncI2cBus(IBitBangPort port, int sclKhz = DefaultSclKhz)
    {
        _port = port;
        _sclKhz = ClampKhz(sclKhz);
    }

    /// <summary>Ограничить темп SCL, кГц, допустимым диапазоном.</summary>
    public static int ClampKhz(int khz) => Math.Clamp(khz, MinSclKhz, MaxSclKhz);

    public string Name => $"Whistle (синхронный bit-bang {_port.Chip}, SCL {_sclKhz} кГц)";
    public IReadOnlyList<string> Warnings { get; } = ["whistle-blind-read"];
    public string Chip => _port.Chip;
    public int SclKhz => _sclKhz;
    /// <summary>Смещение ответа относительно посланного потока, измеренное петлёй DTR→CTS при OpenAsync.</summary>
    internal int ResponseOffset => _offset;

    public Task OpenAsync(CancellationToken ct = default) => Task.Run(() =>
    {
        // Opening an already open bus does nothing.
        if (_open) return;
        _port.Open(20);
        try
        {
            // The rate is set before any frame is sent, so recovery and loopback run at the chosen
            // SCL.
            _port.SetSampleRate(SampleRate(_sclKhz));
            var recover = new BitBangI2cFrame();
            recover.Recover();
            _port.Transfer(recover.Build(), ct);
            // Петля DTR→CTS: пробный поток определяет смещение ответа.
            var (data, expected) = BitBangI2cFrame.LoopbackStream();
            var map = _port.Transfer(data, ct);
            // A null offset means the loopback pattern was not found in the reply; the catch below
            // then closes the port.
            _offset = BitBangI2cFrame.LoopbackOffset(map, expected)
                ?? throw new HardwareException("Whistle: петля DTR→CTS не сошлась — линии не как у Whistle");
            _open = true;
            _needRecover = false;
        }
        catch
        {
            // Any failure, including cancellation, closes the port before rethrowing, and _open
            // stays false.
            _port.Close();
            throw;
        }
    }, ct);

    public Task CloseAsync(CancellationToken ct = default)
    {
        _open = false;
        _port.Close();
        return Task.CompletedTask;
    }

    public Task SetSpeedAsync(I2cSpeed speed, CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>Применить новый темп к уже открытой шине (повторной инициализации не нужно — пакеты строятся с актуальной ручкой).</summary>
    public void SetSclKhz(int khz)
    {
        _sclKhz = ClampKhz(khz);
        // While closed, only the field changes; the next OpenAsync applies the rate.
        if (_open) _port.SetSampleRate(SampleRate(_sclKhz));
    }

    /// <summary>Частота выборки порта: пять сэмплов на такт SCL.</summary>
    internal static int SampleRate(int sclKhz) => sclKhz * 1000 * BitBangI2cFrame.SamplesPerBit;

    public Task WriteAsync(byte address7, ReadOnlyMemory<byte> data, CancellationToken ct = default)
    {
        var bytes = data.ToArray();
        return Task.Run(() =>
        {
            var addr = (byte)((address7 << 1) & 0xFE);
            var f = NewFrame();
            f.Start();
            // WriteByte returns a step index; its ACK is read from the reply only after the whole
            // frame has run.
            var ack = f.WriteByte(addr);
            var payload = new int[bytes.Length];
            for (var i = 0; i < bytes.Length; i++)
                payload[i] = f.WriteByte(bytes[i]);
            f.Stop();
            // The whole frame is transferred before any ACK is known, so every byte goes out even
            // if the address is not acknowledged; failures are reported in bus order afterwards.
            var cts = Run(f, ct);
            // With empty data the write is an address probe, hence the different message.
            if (f.Sda(cts, ack, _offset))
                throw new HardwareException(bytes.Length == 0
                    ? $"Нет ACK от устройства 0x{addr:X2} (ACK-опрос)"
                    : $"Модуль не ответил (NACK) на адрес записи 0x{addr:X2}");
            for (var i = 0; i < bytes.Length; i++)
                if (f.Sda(cts, payload[i], _offset))
                    throw new HardwareException($"Модуль не ответил (NACK) на байте записи #{i}");
        }, ct);
    }

    public Task<byte[]> WriteReadAsync(byte address7, ReadOnlyMemory<byte> write, int readCount, CancellationToken ct = default)
    {
        var writeBytes = write.ToArray();
        return Task.Run(() =>
        {
            var addr = (byte)((address7 << 1) & 0xFE);
            var rAddr = (byte)((address7 << 1) | 1);
            var f = NewFrame();
            f.Start();
            var writeAck = f.WriteByte(addr);
            var wordAcks = new int[writeBytes.Length];
            for (var i = 0; i < writeBytes.Length; i++)
                wordAcks[i] = f.WriteByte(writeBytes[i]);
            // A second Start in the same frame is the repeated start between the write phase and
            // the read phase.
            f.Start();
            var readAck = f.WriteByte(rAddr);
            var readSteps = new int[readCount];
            for (var i = 0; i < readCount; i++)
                readSteps[i] = f.ReadByte(ackAfter: i < readCount - 1);
            f.Stop();
            var cts = Run(f, ct);
            // Checks run in bus order (address, word bytes, read address), so the error reported
            // is the earliest NACK.
            if (f.Sda(cts, writeAck, _offset)) throw new HardwareException($"Модуль не ответил (NACK) на адрес 0x{addr:X2}");
            for (var i = 0; i < writeBytes.Length; i++)
                if (f.Sda(cts, wordAcks[i], _offset)) throw new HardwareException($"Модуль не ответил (NACK) на слово-адрес #{i}");
            if (f.Sda(cts, readAck, _offset)) throw new HardwareException($"Модуль не ответил (NACK) на адрес чтения 0x{rAddr:X2}");
            var bytes = new byte[readCount];
            for (var i = 0; i < readCount; i++)
                bytes[i] = f.Byte(cts, readSteps[i], _offset);
            return bytes;
        }, ct);
    }

    public ValueTask DisposeAsync()
    {
        _open = false;
        _port.Dispose();
        return ValueTask.CompletedTask;
    }

    private BitBangI2cFrame NewFrame()
    {
        // Checked before any frame is built, so using a closed bus throws inside the task.
        if (!_open) throw new HardwareException("Whistle: шина не открыта");
        // Если предыдущий обмен прервался, кадр начинается с восстановления шины.
        var f = new BitBangI2cFrame();
        if (_needRecover) f.Recover();
        return f;
    }

    private byte[] Run(BitBangI2cFrame f, CancellationToken ct)
    {
        // Set before Transfer and cleared only after it returns, so an exception or cancellation
        // inside Transfer leaves the flag set.
        _needRecover = true;
        var response = _port.Transfer(f.Build(), ct);
        _needRecover = false;
        return response;
    }
}
