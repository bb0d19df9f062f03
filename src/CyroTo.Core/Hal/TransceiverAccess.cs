/*
 * Declares the contracts between programmers and module memory access: page and offset access, the
 * optional presence, laser and status sources, and the records they return.
 */
namespace CyroTo.Core.Hal;

/// <summary>
/// RawI2cAccess reports RawI2c.
/// </summary>
public enum AccessKind { RawI2c, CommandBased }

/// <summary>Доступ к памяти модуля: адрес устройства 8-битный (0xA0/0xA2), страница, смещение.</summary>
public interface ITransceiverAccess : IAsyncDisposable
{
    AccessKind Kind { get; }
    bool SelfValidating { get; }
    /// <summary>
    /// The default members let an implementation omit warnings and cage control.
    /// </summary>
    IEnumerable<string> HardwareWarnings => [];
    ICageControl? CageControl => null;
    Task OpenAsync(CancellationToken ct = default);
    Task CloseAsync(CancellationToken ct = default);
    /// <summary>
    /// deviceAddr is the 8-bit form. RawI2cAccess shifts it right by one before using the bus.
    /// </summary>
    Task<byte[]> ReadAsync(byte deviceAddr, int page, int offset, int count, CancellationToken ct = default);
    Task WriteAsync(byte deviceAddr, int page, int offset, ReadOnlyMemory<byte> data, CancellationToken ct = default);
}

public interface IModuleTypeAware
{
    void SetModuleType(string moduleType);
    /// <summary>
    /// The default implementation does nothing.
    /// </summary>
    void ResetModuleState() { }
}

public interface IModulePresence
{
    Task<ModulePresence?> ReadPresenceAsync(CancellationToken ct = default);
}

public sealed record ModulePresence(bool Present, TransceiverKind Kind);

public interface ILaserControl
{
    Task SetLaserAsync(bool on, CancellationToken ct = default);
    /// <summary>
    /// null means the state is unknown, for example CageLaser before anything has been set.
    /// </summary>
    Task<bool?> ReadLaserAsync(CancellationToken ct = default);
}

public interface IDeviceStatusSource
{
    Task<DeviceStatusInfo> GetDeviceStatusAsync(CancellationToken ct = default);
}

public sealed record DeviceStatusInfo(string? Status, string? Detail);

public enum TransportKind { FibreUsb, LinuxI2c, Virtual }

/// <summary>
/// DeviceManager builds Id as "kind" or "kind:port".
/// </summary>
public sealed record ProgrammerInfo(string Id, string Model, TransportKind Transport);

public interface ITransceiverProgrammer : IAsyncDisposable
{
    ProgrammerInfo Info { get; }
    DeviceCapabilities Capabilities { get; }
    IModulePresence? Presence { get; }
    Task<byte[]> ReadAsync(string bank, int page, int offset, int length, CancellationToken ct = default);
    Task WriteAsync(string bank, int page, int offset, byte[] data, CancellationToken ct = default);
}
