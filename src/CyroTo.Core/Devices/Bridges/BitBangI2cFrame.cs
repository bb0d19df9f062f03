namespace CyroTo.Core.Devices.Bridges;

/// <summary>
/// Поток сэмплов синхронного bit-bang порта Whistle (маска выходов 20): бит 2 — RTS = SCL,
/// бит 4 — DTR = SDA (выход), бит 3 — CTS = SDA (вход). Пять сэмплов на такт SCL;
/// линии отпускаются единицей (открытый сток), модуль тянет SDA вниз.
/// Методы записи/чтения возвращают номер сэмпла, в котором читается ACK или первый бит данных.
/// </summary>
public sealed class BitBangI2cFrame
{
    private const byte Scl = 1 << 2, SdaOut = 1 << 4, SdaIn = 1 << 3;

    /// <summary>Наибольшая задержка петли DTR→CTS, сэмплов; столько же холостых сэмплов в конце кадра.</summary>
    public const int MaxOffset = 16;

    private readonly List<byte> _samples = new();
    /// <summary>
    /// SDA starts released. Each step first repeats the previous SDA level with SCL low, so SDA
    /// changes only while SCL is low.
    /// </summary>
    private bool _sda = true;

    /// <summary>Девять тактов с отпущенной SDA и STOP — модуль, застрявший на середине байта, отпускает шину.</summary>
    public void Recover()
    {
        for (var i = 0; i < 9; i++) Bit(true);
        Stop();
    }

    /// <summary>START (и повторный START): SDA падает при высокой SCL.</summary>
    public void Start()
    {
        // Five samples, ending with both lines low.
        Put(false, _sda);
        Put(false, true);
        Put(true, true);
        Put(true, false);
        Put(false, false);
    }

    /// <summary>STOP: SDA поднимается при высокой SCL.</summary>
    public void Stop()
    {
        // Four samples, ending with both lines released, which is the bus idle state.
        Put(false, false);
        Put(true, false);
        Put(true, true);
        Put(true, true);
    }

    /// <summary>Восемь бит старшим вперёд и такт ACK; возвращает сэмпл чтения ACK (высокий уровень — NACK).</summary>
    public int WriteByte(byte value)
    {
        for (var i = 7; i >= 0; i--) Bit(((value >> i) & 1) == 1);
        // The ACK slot is sent released so the module can pull SDA low.
        return Bit(true);
    }

    /// <summary>Восемь бит с отпущенной SDA и ACK ведущего (<paramref name="ackAfter"/>) или NACK; возвращает сэмпл первого бита.</summary>
    public int ReadByte(bool ackAfter)
    {
        var first = Bit(true);
        for (var i = 1; i < 8; i++) Bit(true);
        // The master's ACK drives SDA low; a NACK leaves it released.
        Bit(!ackAfter);
        return first;
    }

    /// <summary>Кадр с холостым хвостом (обе линии отпущены) под задержку петли.</summary>
    public byte[] Build()
    {
        var frame = new List<byte>(_samples);
        // With the released tail, a response delayed by up to MaxOffset samples still fits in the
        // frame when read as step + offset.
        for (var i = 0; i < MaxOffset; i++) frame.Add(Scl | SdaOut);
        return frame.ToArray();
    }

    /// <summary>Уровень SDA в ответе: сэмпл <paramref name="step"/> со сдвигом петли.</summary>
    public bool Sda(byte[] cts, int step, int offset) => (cts[step + offset] & SdaIn) != 0;

    /// <summary>Байт из восьми тактов, начиная с сэмпла <paramref name="step"/>.</summary>
    public byte Byte(byte[] cts, int step, int offset)
    {
        var value = 0;
        for (var i = 0; i < 8; i++)
            value = (value << 1) | (Sda(cts, step + i * SamplesPerBit, offset) ? 1 : 0);
        return (byte)value;
    }

    /// <summary>Пробный поток при высокой SCL: SDA по известному рисунку; Expected — ожидаемый уровень CTS по сэмплам.</summary>
    public static (byte[] Data, byte[] Expected) LoopbackStream()
    {
        byte[] pattern = [1, 1, 0, 1, 0, 0, 1, 1, 1, 0, 0, 0, 1, 0, 1, 1, 0, 0, 1, 0, 1, 1, 1, 1];
        var data = new byte[pattern.Length + MaxOffset];
        for (var i = 0; i < data.Length; i++)
            data[i] = (byte)(Scl | (i >= pattern.Length || pattern[i] == 1 ? SdaOut : 0));
        return (data, pattern);
    }

    /// <summary>Наименьший сдвиг, при котором ответ CTS повторяет рисунок; null — петли нет.</summary>
    public static int? LoopbackOffset(byte[] map, byte[] expected)
    {
        // The search also stops once the map is too short to hold the pattern at that offset.
        for (var offset = 0; offset <= MaxOffset && offset + expected.Length <= map.Length; offset++)
        {
            var match = true;
            for (var i = 0; i < expected.Length && match; i++)
                match = ((map[i + offset] & SdaIn) != 0) == (expected[i] == 1);
            if (match) return offset;
        }
        return null;
    }

    /// <summary>
    /// This must equal the number of Put calls in Bit, or Byte reads the wrong samples.
    /// </summary>
    internal const int SamplesPerBit = 5;

    /// <summary>Один такт: SCL вниз, SDA = бит, SCL вверх два сэмпла, SCL вниз; возвращает сэмпл чтения.</summary>
    private int Bit(bool sda)
    {
        Put(false, _sda);
        Put(false, sda);
        Put(true, sda);
        // The read sample is the second of the two SCL-high samples. In an empty frame the first
        // Bit reads sample 3.
        var read = _samples.Count;
        Put(true, sda);
        Put(false, sda);
        return read;
    }

    private void Put(bool scl, bool sda)
    {
        _sda = sda;
        _samples.Add((byte)((scl ? Scl : 0) | (sda ? SdaOut : 0)));
    }
}
