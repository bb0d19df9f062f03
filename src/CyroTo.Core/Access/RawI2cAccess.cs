/*
 * Gives read and write access to module memory over a plain I2C bus. Every read or write first
 * turns the 8-bit device address into a 7-bit one and selects the page when it differs from the
 * cached one. Writes are cut at 8-byte EEPROM boundaries. Each bus write, including the page
 * select, is followed by empty-write ACK polling before the next one starts. The constructor
 * checks once whether the bus also controls a cage; that decides whether the laser or the presence
 * helper is built.
 */
using CyroTo.Core.Hal;

namespace CyroTo.Core.Access;

/// <summary>
/// Доступ к памяти модуля поверх «сырой» шины I2C (<see cref="II2cBus"/>): адреса 0xA0/0xA2
/// переводятся в 7-битные, страница выбирается записью в байт 127, запись режется по
/// 8-байтовым страницам EEPROM и ждёт конца цикла записи ACK-опросом.
/// </summary>
public sealed class RawI2cAccess : ITransceiverAccess
{
    /// <summary>
    /// Chunks never cross a multiple of 8 in the offset, so one write never wraps inside an EEPROM
    /// page.
    /// </summary>
    private const int EepromPage = 8;
    /// <summary>
    /// Writing a page number to offset 127 switches the page that later offsets address.
    /// </summary>
    private const int PageSelect = 127;
    /// <summary>
    /// The limit on empty-write polls after a write. Each failed poll waits at least 1 ms, so there
    /// are at most 49 waits before the 50th failure is rethrown.
    /// </summary>
    private const int AckPollTries = 50;

    private readonly II2cBus _bus;
    /// <summary>
    /// The page last selected for each 7-bit address. An address not yet in the map counts as page
    /// 0, so a first access to page 0 sends no select write.
    /// </summary>
    private readonly Dictionary<byte, int> _pages = new();

    public RawI2cAccess(II2cBus bus)
    {
        _bus = bus;
        // Exactly one of BusLaser and BusPresence is non-null. A cage bus gets laser control
        // through TX_DIS, and any other bus gets presence by ACK.
        BusLaser = bus is ICageControl cage ? new CageLaser(cage) : null;
        BusPresence = bus is ICageControl ? null : new AckPresence(bus);
    }

    public AccessKind Kind => AccessKind.RawI2c;
    public bool SelfValidating => false;
    public IEnumerable<string> HardwareWarnings => _bus.Warnings;
    public ICageControl? CageControl => _bus as ICageControl;

    /// <summary>Состояние шины для строки статуса, если шина его сообщает.</summary>
    public IDeviceStatusSource? BusStatus => _bus as IDeviceStatusSource;

    /// <summary>Лазер через TX_DIS клетки; null — у шины нет клетки.</summary>
    public ILaserControl? BusLaser { get; }

    /// <summary>Присутствие по ACK адреса 0x50; null — присутствие сообщает клетка.</summary>
    public IModulePresence? BusPresence { get; }

    public Task OpenAsync(CancellationToken ct = default)
    {
        // Emptying the cache makes each address's page be written again after a reopen, instead of
        // relying on state from before.
        _pages.Clear();
        return _bus.OpenAsync(ct);
    }

    public Task CloseAsync(CancellationToken ct = default) => _bus.CloseAsync(ct);

    public async Task<byte[]> ReadAsync(byte deviceAddr, int page, int offset, int count, CancellationToken ct = default)
    {
        // 0xA0 becomes 0x50 and 0xA2 becomes 0x51.
        var address7 = (byte)(deviceAddr >> 1);
        await SelectPageAsync(address7, page, ct);
        // The offset goes out as a single byte, and then count bytes are read in the same
        // write-read transaction.
        return await _bus.WriteReadAsync(address7, new[] { (byte)offset }, count, ct);
    }

    public async Task WriteAsync(byte deviceAddr, int page, int offset, ReadOnlyMemory<byte> data, CancellationToken ct = default)
    {
        var address7 = (byte)(deviceAddr >> 1);
        await SelectPageAsync(address7, page, ct);
        // Example with offset 5 and 10 bytes: the first chunk is min(8-5, 10) = 3 bytes at 5..7,
        // and the second is min(8, 7) = 7 bytes at 8..14.
        for (var done = 0; done < data.Length;)
        {
            var at = offset + done;
            var n = Math.Min(EepromPage - at % EepromPage, data.Length - done);
            var chunk = new byte[1 + n];
            // The first byte of each chunk is the memory offset, and the data bytes follow it.
            chunk[0] = (byte)at;
            data.Span.Slice(done, n).CopyTo(chunk.AsSpan(1));
            await WriteCycleAsync(address7, chunk, ct);
            done += n;
        }
    }

    public ValueTask DisposeAsync() => _bus.DisposeAsync();

    private async Task SelectPageAsync(byte address7, int page, CancellationToken ct)
    {
        if (_pages.GetValueOrDefault(address7) == page) return;
        // The select write is ACK-polled like a data write, so the page switch finishes before the
        // read or write that follows.
        await WriteCycleAsync(address7, new[] { (byte)PageSelect, (byte)page }, ct);
        // The cache changes only after the select write succeeds, so a failed select is tried
        // again on the next access.
        _pages[address7] = page;
    }

    /// <summary>Запись и ACK-опрос (пустая запись), пока EEPROM не закончит цикл записи.</summary>
    private async Task WriteCycleAsync(byte address7, byte[] chunk, CancellationToken ct)
    {
        await _bus.WriteAsync(address7, chunk, ct);
        // A DeviceDetachedException ends the poll at once. Any other HardwareException is retried
        // until attempt reaches AckPollTries, and then it is rethrown.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await _bus.WriteAsync(address7, ReadOnlyMemory<byte>.Empty, ct);
                return;
            }
            catch (HardwareException ex) when (ex is not DeviceDetachedException && attempt < AckPollTries)
            {
                await Task.Delay(1, ct);
            }
        }
    }

    private sealed class CageLaser(ICageControl cage) : ILaserControl
    {
        /// <summary>
        /// Null until the first SetLaserAsync. ReadLaserAsync returns this last set value and does
        /// not read the hardware.
        /// </summary>
        private bool? _on;

        public async Task SetLaserAsync(bool on, CancellationToken ct = default)
        {
            await cage.SetTxDisableAsync(!on, ct);
            _on = on;
        }

        public Task<bool?> ReadLaserAsync(CancellationToken ct = default) => Task.FromResult(_on);
    }

    /// <summary>
    /// Probes 0x50, the 7-bit form of 0xA0. A NACK (HardwareException) means absent, and a detach
    /// still propagates. The module kind is always Unknown.
    /// </summary>
    private sealed class AckPresence(II2cBus bus) : IModulePresence
    {
        public async Task<ModulePresence?> ReadPresenceAsync(CancellationToken ct = default)
        {
            try
            {
                await bus.WriteAsync(0x50, ReadOnlyMemory<byte>.Empty, ct);
                return new ModulePresence(true, TransceiverKind.Unknown);
            }
            catch (HardwareException ex) when (ex is not DeviceDetachedException)
            {
                return new ModulePresence(false, TransceiverKind.Unknown);
            }
        }
    }
}
