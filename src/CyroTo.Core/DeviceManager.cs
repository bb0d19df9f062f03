/*
 * Manages the programmer devices: it finds attached ones, builds the right access and bus for an
 * id, and keeps at most one programmer open. Discover reports USB bridges by VID/PID, serial
 * boards by probing COM ports, and always the simulator. OpenAsync takes _gate, closes the
 * previous programmer, builds and connects the new one, and only then stores it. Callers running
 * an operation take the separate _lease semaphore through AcquireForOperationAsync. That lease is
 * independent of which programmer is open.
 */
using System.IO.Ports;
using CyroTo.Core.Access;
using CyroTo.Core.Devices;
using CyroTo.Core.Devices.Bridges;
using CyroTo.Core.Devices.SfpTotal;
using CyroTo.Core.Devices.Simulator;
using CyroTo.Core.Hal;
using CyroTo.Core.Licensing;
using CyroTo.Core.Usb;

namespace CyroTo.Core;

/// <summary>Чем устройство подключается: по USB, через COM-порт или никак (виртуальное).</summary>
public enum DeviceTransportFamily { Nothing, Usb, Serial, Virtual }

/// <summary>Поддерживаемый тип программатора: вид (<c>sim</c>, <c>ch347</c>, …), имя, подключение.</summary>
public sealed record DeviceSupport(string Kind, string Name, DeviceTransportFamily Transport);

/// <summary>
/// Единая точка входа к программаторам: поиск, открытие по id (вид или <c>вид:порт</c>),
/// один активный программатор с проверкой лицензии и одна исключительная аренда на операцию.
/// </summary>
public sealed class DeviceManager : IAsyncDisposable
{
    /// <summary>
    /// Info and NotFound look kinds up here with First, so every kind that Build handles must have
    /// an entry here.
    /// </summary>
    private static readonly DeviceSupport[] Types =
    [
        new("sim", "CyroTo Simulator", DeviceTransportFamily.Virtual),
        new("sfptotal", "SFP_Total", DeviceTransportFamily.Serial),
        new("whistle", "SFPTotal Whistle", DeviceTransportFamily.Serial),
        new("ch347", "CH347", DeviceTransportFamily.Usb),
        new("cp2112", "CP2112", DeviceTransportFamily.Usb),
        new("cp210x", "CP210x USBXpress", DeviceTransportFamily.Usb),
        new("ftdi", "FTDI FT232H (MPSSE)", DeviceTransportFamily.Usb),
    ];

    /// <summary>
    /// The CH347 USB PIDs other than the HID one. Build tries them in this order once the HID
    /// interface cannot be opened.
    /// </summary>
    private static readonly ushort[] Ch347BulkPids = [Ch347I2cBus.ProductIdMode1, Ch347I2cBus.ProductIdMode3, Ch347I2cBus.ProductIdF];

    private readonly IHidEnumerator _hid;
    private readonly IUsbEnumerator _usb;
    /// <summary>
    /// Serialises OpenAsync and CloseAsync, so two opens never build programmers at the same time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// The per-operation lease. It is separate from _gate, so holding a lease does not block
    /// opening or closing.
    /// </summary>
    private readonly SemaphoreSlim _lease = new(1, 1);
    private TransceiverProgrammer? _active;

    public DeviceManager(IHidEnumerator? hid = null, IUsbEnumerator? usb = null)
    {
        _hid = hid ?? new HidSharpEnumerator();
        _usb = usb ?? new LibUsbEnumerator();
    }

    /// <summary>
    /// Read when Build creates a bridge bus, so a change applies from the next OpenAsync.
    /// </summary>
    public I2cSpeed BridgeI2cSpeed { get; set; } = I2cSpeed.Standard100k;
    public int WhistleSclKhz { get; set; } = WhistleSyncI2cBus.DefaultSclKhz;
    public bool WhistleBitBang { get; set; } = true;
    /// <summary>
    /// Both licence callbacks are read through lambdas at each check. Replacing them later also
    /// affects an already open programmer.
    /// </summary>
    public Func<LicenseState>? LicenseProvider { get; set; }
    public Func<bool>? LicenseEnforcement { get; set; }

    /// <summary>Открытый программатор или null.</summary>
    public TransceiverProgrammer? Active => _active;

    /// <summary>Аренда на операцию сейчас выдана.</summary>
    public bool IsBusy => _lease.CurrentCount == 0;

    public static IReadOnlyList<DeviceSupport> SupportedTypes() => Types;

    /// <summary>Подключённые программаторы: USB — по VID/PID, платы — по COM-портам ОС, симулятор — всегда.</summary>
    public IReadOnlyList<ProgrammerInfo> Discover()
    {
        var found = new List<ProgrammerInfo>();
        // CH347 counts as present if its HID PID or any bulk PID is enumerated.
        if (_hid.Exists(Ch347I2cBus.VendorId, Ch347I2cBus.ProductIdHid) || Ch347BulkPids.Any(p => _usb.Exists(Ch347I2cBus.VendorId, p)))
            found.Add(Info("ch347", null));
        if (_hid.Exists(Cp2112I2cBus.VendorId, Cp2112I2cBus.ProductId)) found.Add(Info("cp2112", null));
        if (_usb.Exists(Cp210xI2cBus.VendorId, Cp210xI2cBus.ProductId)) found.Add(Info("cp210x", null));
        if (_usb.Exists(FtdiMpsseI2cBus.VendorId, FtdiMpsseI2cBus.ProductId)) found.Add(Info("ftdi", null));
        // A board identified as Whistle is listed as whistle, a foreign board is skipped, and any
        // other identified board is listed as sfptotal.
        foreach (var (port, board) in SerialBoards())
        {
            if (DevicePortFinder.IsWhistleBoard(board)) found.Add(Info("whistle", port));
            else if (!DevicePortFinder.IsForeignBoard(board)) found.Add(Info("sfptotal", port));
        }
        // The simulator is always added, so the list is never empty.
        found.Add(Info("sim", null));
        return found;
    }

    /// <summary>Открыть программатор по id (закрыв прежний) и подключиться к нему.</summary>
    public async Task<ProgrammerInfo> OpenAsync(string id, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // The old programmer is closed before Build. If Build or connect then fails, no
            // programmer is active.
            await CloseActiveAsync(ct);
            // Splits at the first colon: "SfpTotal:COM3" gives kind "sfptotal" and port "COM3".
            // The port part is not trimmed.
            var separator = id.IndexOf(':');
            var kind = (separator < 0 ? id : id[..separator]).Trim().ToLowerInvariant();
            var port = separator < 0 ? null : id[(separator + 1)..];
            var (info, access) = Build(kind, port);
            var programmer = new TransceiverProgrammer(info, access);
            // Without a provider the state is LicenseState.Start, and without an enforcement
            // callback enforcement is on.
            programmer.ConfigureLicensing(() => LicenseProvider?.Invoke() ?? LicenseState.Start, () => LicenseEnforcement?.Invoke() ?? true);
            try
            {
                await programmer.ConnectAsync(ct);
            }
            catch
            {
                await programmer.DisposeAsync();
                throw;
            }
            _active = programmer;
            return info;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Throws when nothing is open.
    /// </summary>
    public ITransceiverProgrammer RequireActive() => _active ?? throw new HardwareException("Программатор не подключён");

    public async Task CloseAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try { await CloseActiveAsync(ct); }
        finally { _gate.Release(); }
    }

    /// <summary>Исключительная аренда устройства на операцию; освобождается Dispose.</summary>
    public async Task<IDisposable> AcquireForOperationAsync(CancellationToken ct = default)
    {
        // Waits until the previous lease is disposed, and can be cancelled through ct.
        await _lease.WaitAsync(ct);
        return new Lease(_lease);
    }

    /// <summary>
    /// Closes without a cancellation token.
    /// </summary>
    public ValueTask DisposeAsync() => new(CloseAsync());

    private async Task CloseActiveAsync(CancellationToken ct)
    {
        if (_active is not { } programmer) return;
        // _active is cleared before disconnecting, so a failing disconnect still leaves nothing
        // active and the finally still disposes.
        _active = null;
        try { await programmer.DisconnectAsync(ct); }
        finally { await programmer.DisposeAsync(); }
    }

    private (ProgrammerInfo, ITransceiverAccess) Build(string kind, string? port)
    {
        switch (kind)
        {
            case "sim":
                return (Info(kind, null), new SimulatedAccess());
            case "sfptotal":
                // An id without a port makes the first matching board be picked, or a
                // HardwareException is thrown.
                port ??= PickPort(whistle: false);
                return (Info(kind, port), new SfpTotalCommandAccess(new SerialPortTransport(port)));
            case "whistle":
                var com = port ?? PickPort(whistle: true);
                // In bit-bang mode the selector gets factories for the FTDI bit-bang port and the
                // serial Whistle bus, the SCL speed and a reset-to-UART callback. Otherwise only
                // the serial bus is used.
                II2cBus bus = WhistleBitBang
                    ? new WhistleI2cBusSelector(() => FtdiD2xxBitBangPort.ForComPort(com), () => new WhistleI2cBus(new SerialPortTransport(com)),
                        WhistleSclKhz, () => FtdiD2xxBitBangPort.TryResetToUart(com))
                    : new WhistleI2cBus(new SerialPortTransport(com));
                return (Info(kind, com), new RawI2cAccess(bus));
            case "ch347":
                var hid = _hid.OpenInterface(Ch347I2cBus.VendorId, Ch347I2cBus.ProductIdHid, Ch347I2cBus.I2cInterface);
                if (hid is not null) return (Info(kind, null), new RawI2cAccess(new Ch347I2cBus(hid, BridgeI2cSpeed)));
                // Select is lazy, so FirstOrDefault stops opening PIDs at the first one that
                // opens.
                var bulk = Ch347BulkPids.Select(p => _usb.OpenInterface(Ch347I2cBus.VendorId, p, Ch347I2cBus.I2cInterface)).FirstOrDefault(d => d is not null);
                return (Info(kind, null), new RawI2cAccess(new Ch347I2cBus(bulk ?? throw NotFound(kind), BridgeI2cSpeed)));
            case "cp2112":
                var cp2112 = _hid.Open(Cp2112I2cBus.VendorId, Cp2112I2cBus.ProductId) ?? throw NotFound(kind);
                return (Info(kind, null), new RawI2cAccess(new Cp2112I2cBus(cp2112, BridgeI2cSpeed)));
            case "cp210x":
                var cp210x = _usb.Open(Cp210xI2cBus.VendorId, Cp210xI2cBus.ProductId) ?? throw NotFound(kind);
                return (Info(kind, null), new RawI2cAccess(new Cp210xI2cBus(cp210x, BridgeI2cSpeed)));
            case "ftdi":
                var ftdi = _usb.Open(FtdiMpsseI2cBus.VendorId, FtdiMpsseI2cBus.ProductId) ?? throw NotFound(kind);
                return (Info(kind, null), new RawI2cAccess(new FtdiMpsseI2cBus(ftdi, BridgeI2cSpeed)));
            default:
                // An unknown kind is reported with the lowered kind text.
                throw new HardwareException($"Неизвестный тип программатора «{kind}»");
        }
    }

    private static ProgrammerInfo Info(string kind, string? port)
    {
        // Every non-virtual type, serial ones included, is reported as TransportKind.FibreUsb.
        var type = Types.First(t => t.Kind == kind);
        return new ProgrammerInfo(port is null ? kind : $"{kind}:{port}", type.Name,
            type.Transport == DeviceTransportFamily.Virtual ? TransportKind.Virtual : TransportKind.FibreUsb);
    }

    private static HardwareException NotFound(string kind) =>
        new($"{Types.First(t => t.Kind == kind).Name}: устройство не найдено (подключено? драйвер/права?)");

    /// <summary>
    /// The OS port names are filtered for the current OS before they are probed.
    /// </summary>
    private static string[] Ports() => DevicePortFinder.FilterPorts(SerialPort.GetPortNames(), DevicePortFinder.CurrentOs);

    private static IReadOnlyDictionary<string, string> SerialBoards() => DevicePortFinder.IdentifyPorts(Ports());

    private static string PickPort(bool whistle)
    {
        var ports = Ports();
        return DevicePortFinder.PickPortForKind(whistle, ports, DevicePortFinder.IdentifyPorts(ports))
               ?? throw new HardwareException(whistle ? "Whistle: плата не найдена ни на одном COM-порту" : "SFP_Total: плата не найдена ни на одном COM-порту");
    }

    private sealed class Lease(SemaphoreSlim semaphore) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            // Interlocked.Exchange makes only the first Dispose release. A second Dispose cannot
            // free a lease another caller now holds.
            if (Interlocked.Exchange(ref _released, 1) == 0) semaphore.Release();
        }
    }
}
