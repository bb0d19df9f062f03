/*
 * Presents one I2C bus that chooses its strategy when opened. OpenAsync first tries a synchronous
 * bit-bang bus built from the bitBang factory. If that open fails for any reason other than
 * cancellation, the attempt is disposed and its error message kept, resetToUart is invoked if
 * given, and the bus from the serial factory is opened instead. Reads and writes are forwarded to
 * whichever bus is active and throw while none is. The SCL rate is stored here, so each new
 * bit-bang attempt uses the latest value.
 */
using CyroTo.Core.Hal;
using CyroTo.Core.Usb;

namespace CyroTo.Core.Devices.Bridges;

/// <summary>
/// <see cref="II2cBus"/>, выбирающий стратегию по порядку: сначала синхронная bit-bang-шина
/// (<see cref="WhistleSyncI2cBus"/>), а если она не открылась — она закрывается, линии сбрасываются
/// в UART (<paramref name="resetToUart"/>) и открывается запасная шина поверх линий COM-порта.
/// Выбранный режим и причина запасного выбора доступны через
/// <see cref="IDeviceStatusSource"/> для вывода на экран.
/// </summary>
public sealed class WhistleI2cBusSelector(Func<IBitBangPort> bitBang, Func<II2cBus> serial,
    int sclKhz = WhistleSyncI2cBus.DefaultSclKhz, Action? resetToUart = null)
    : II2cBus, IDeviceStatusSource
{
    /// <summary>
    /// Clamped at construction, so the first open already uses an in-range rate.
    /// </summary>
    private int _sclKhz = WhistleSyncI2cBus.ClampKhz(sclKhz);
    /// <summary>
    /// Null means closed; it is set only after an inner bus opens successfully.
    /// </summary>
    private II2cBus? _active;
    private string? _fallbackReason;

    public string Name => _active?.Name ?? "Whistle";
    public IReadOnlyList<string> Warnings { get; } = ["whistle-blind-read"];
    public bool IsBitBang => _active is WhistleSyncI2cBus;
    public string? FallbackReason => _fallbackReason;
    public int SclKhz => _sclKhz;

    /// <summary>
    /// The rate is stored even while the serial bus is active; it reaches hardware only when the
    /// active bus is the synchronous one, and otherwise on the next bit-bang open.
    /// </summary>
    public void SetSclKhz(int khz) { _sclKhz = WhistleSyncI2cBus.ClampKhz(khz); (_active as WhistleSyncI2cBus)?.SetSclKhz(_sclKhz); }

    public async Task OpenAsync(CancellationToken ct = default)
    {
        // Ignored while a bus is active, so neither factory is called a second time.
        if (_active is not null) return;
        WhistleSyncI2cBus? candidate = null;
        try
        {
            candidate = new WhistleSyncI2cBus(bitBang(), _sclKhz);
            await candidate.OpenAsync(ct);
            _active = candidate;
            _fallbackReason = null;
            return;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not treated as a failure: the candidate is disposed and no fallback
            // is tried.
            if (candidate is not null) await candidate.DisposeAsync();
            throw;
        }
        catch (Exception ex)
        {
            if (candidate is not null) await candidate.DisposeAsync();
            // Any other failure keeps its message for StatusText and for the combined error below.
            _fallbackReason = ex.Message;
        }
        // Runs only on the fallback path, after the bit-bang candidate has been disposed.
        resetToUart?.Invoke();
        II2cBus serialBus;
        // Only a HardwareException from the serial factory is wrapped, combining both failure
        // messages; other exceptions propagate unchanged.
        try { serialBus = serial(); }
        catch (HardwareException ex) { throw new HardwareException($"Whistle: bit-bang не открылся ({_fallbackReason}); {ex.Message}"); }
        // If this open throws, _active stays null and the selector remains closed.
        await serialBus.OpenAsync(ct);
        _active = serialBus;
    }

    public async Task CloseAsync(CancellationToken ct = default)
    {
        if (_active is null) return;
        var bus = _active;
        // Cleared before awaiting, so a failed close still leaves the selector closed and a later
        // OpenAsync starts over.
        _active = null;
        await bus.CloseAsync(ct);
        // The inner bus is both closed and disposed; it is not reused.
        await bus.DisposeAsync();
    }

    public Task SetSpeedAsync(I2cSpeed speed, CancellationToken ct = default) =>
        Task.CompletedTask; // собственный тактовый делитель bit-bang-шины — темп задаётся SetSclKhz

    public Task WriteAsync(byte address7, ReadOnlyMemory<byte> data, CancellationToken ct = default) =>
        Active.WriteAsync(address7, data, ct);

    public Task<byte[]> WriteReadAsync(byte address7, ReadOnlyMemory<byte> write, int readCount, CancellationToken ct = default) =>
        Active.WriteReadAsync(address7, write, readCount, ct);

    public Task<DeviceStatusInfo> GetDeviceStatusAsync(CancellationToken ct = default) => Task.FromResult(
        new DeviceStatusInfo(Status: null, StatusText()));

    /// <summary>Выбранный режим — коротко для строки состояния.</summary>
    public string StatusText() => _active switch
    {
        WhistleSyncI2cBus sync => $"синхронный bit-bang {sync.Chip} (D2XX), SCL {sync.SclKhz} кГц",
        not null => $"линии COM-порта — запасной режим: {_fallbackReason ?? "bit-bang недоступен"}",
        null => "не открыт",
    };

    public async ValueTask DisposeAsync()
    {
        var bus = _active;
        _active = null;
        if (bus is not null) await bus.DisposeAsync();
    }

    /// <summary>
    /// Throws whenever no bus is open, including after a failed OpenAsync.
    /// </summary>
    private II2cBus Active => _active ?? throw new HardwareException("Whistle: шина не открыта");
}
