/*
 * Adapts the in-memory simulated bus to the transceiver access interfaces, reporting a present SFP
 * module and a fixed status. It declares itself self-validating, so callers skip read-back after
 * writes. Reads and writes become transfers that start with a single offset byte, and the page
 * argument is not used.
 */
using CyroTo.Core.Access;
using CyroTo.Core.Hal;

namespace CyroTo.Core.Devices.Simulator;

/// <summary>«Программатор» симулятора: SelfValidating = true, запись не требует контрольного чтения.</summary>
public sealed class SimulatedAccess : ITransceiverAccess, IDeviceStatusSource, IModulePresence
{
    public Task<ModulePresence> ReadPresenceAsync(CancellationToken ct = default)
        => Task.FromResult(new ModulePresence(true, TransceiverKind.Sfp));
    private readonly SimulatedI2cBus _bus = new();

    public AccessKind Kind => AccessKind.CommandBased;
    public bool SelfValidating => true;

    public Task<DeviceStatusInfo> GetDeviceStatusAsync(CancellationToken ct = default)
        => Task.FromResult(new DeviceStatusInfo("sim-1.0", "ok"));
    public Task OpenAsync(CancellationToken ct = default) => _bus.OpenAsync(ct);
    public Task CloseAsync(CancellationToken ct = default) => _bus.CloseAsync(ct);

    /// <summary>
    /// The 8-bit device address is shifted to the 7-bit bus address, so 0xA0 becomes 0x50 and 0xA2
    /// becomes 0x51. The offset is cast to a byte, so only its low 8 bits reach the bus.
    /// </summary>
    public Task<byte[]> ReadAsync(byte deviceAddr, int page, int offset, int count, CancellationToken ct = default)
        => _bus.WriteReadAsync((byte)(deviceAddr >> 1), new byte[] { (byte)offset }, count, ct);

    public Task WriteAsync(byte deviceAddr, int page, int offset, ReadOnlyMemory<byte> data, CancellationToken ct = default)
    {
        // The bus takes the register offset as the first byte, followed by the payload. For
        // example, 3 data bytes at offset 20 become the buffer [20, d0, d1, d2].
        var buf = new byte[1 + data.Length];
        buf[0] = (byte)offset;
        data.Span.CopyTo(buf.AsSpan(1));
        return _bus.WriteAsync((byte)(deviceAddr >> 1), buf, ct);
    }

    public ValueTask DisposeAsync() => _bus.DisposeAsync();
}
