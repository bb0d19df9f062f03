/*
 * Holds a 256-byte memory for each of two 7-bit addresses and serves writes and write-then-read
 * transfers against them. Address 0x50 is preloaded with an identifier byte and three space-padded
 * ASCII fields, and 0x51 starts zero-filled. The first byte written selects the offset, addressing
 * wraps modulo 256, and any other address throws HardwareException. Open, close, speed and dispose
 * do nothing.
 */
using CyroTo.Core.Hal;

namespace CyroTo.Core.Devices.Simulator;

/// <summary>Синтетическая «плата»: один SFP по адресам 0x50/0x51.
/// Позволяет работать без оборудования.</summary>
public sealed class SimulatedI2cBus : II2cBus
{
    private readonly Dictionary<byte, byte[]> _memory = new();

    public SimulatedI2cBus()
    {
        var a0 = new byte[256];
        a0[0] = 0x03; // SFP
        Put(a0, 20, "CYROTO");
        Put(a0, 40, "CB-SFP-1G-SX");
        Put(a0, 68, "SN0000000001");
        _memory[0x50] = a0;
        _memory[0x51] = new byte[256];
    }

    public string Name => "Симулятор шины I2C";

    public Task OpenAsync(CancellationToken ct = default) => Task.CompletedTask;
    public Task CloseAsync(CancellationToken ct = default) => Task.CompletedTask;
    public Task SetSpeedAsync(I2cSpeed speed, CancellationToken ct = default) => Task.CompletedTask;

    public Task WriteAsync(byte address7, ReadOnlyMemory<byte> data, CancellationToken ct = default)
    {
        var mem = Mem(address7);
        var span = data.Span;
        if (span.Length == 0) return Task.CompletedTask;
        // Each byte after the offset goes to the next address, wrapping past 255 to 0. For
        // example, offset 254 with three data bytes fills 254, 255 and 0.
        int offset = span[0];
        for (int i = 1; i < span.Length; i++)
            mem[(offset + i - 1) & 0xFF] = span[i];
        return Task.CompletedTask;
    }

    public Task<byte[]> WriteReadAsync(byte address7, ReadOnlyMemory<byte> write, int readCount, CancellationToken ct = default)
    {
        var mem = Mem(address7);
        // An empty write part means reading starts at offset 0, and a readCount of 0 returns an
        // empty array.
        int offset = write.Length > 0 ? write.Span[0] : 0;
        var result = new byte[readCount];
        for (int i = 0; i < readCount; i++)
            result[i] = mem[(offset + i) & 0xFF];
        return Task.FromResult(result);
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    private byte[] Mem(byte address7)
    {
        if (!_memory.TryGetValue(address7, out var mem))
            throw new HardwareException($"Нет устройства I2C по адресу 0x{address7:X2}");
        return mem;
    }

    private static void Put(byte[] mem, int offset, string s)
    {
        // The text is padded with spaces to 16 bytes, and at most 16 bytes are copied, so a longer
        // string is cut to its first 16 characters.
        var bytes = System.Text.Encoding.ASCII.GetBytes(s.PadRight(16));
        Array.Copy(bytes, 0, mem, offset, Math.Min(16, mem.Length - offset));
    }
}
