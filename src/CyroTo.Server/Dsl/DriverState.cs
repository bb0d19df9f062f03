using System.Globalization;
using System.Text;
using CyroTo.Core;
using CyroTo.Core.Config;
using CyroTo.Core.Devices;
using CyroTo.Core.Hal;
using CyroTo.Core.Hw;
using CyroTo.Core.Licensing;

namespace CyroTo.Server.Dsl;

/// <summary>
/// The driver's state behind the DSL: executes one command line and returns the reply text
/// (<c>+OK TAG key=value … [HEX]</c> and body lines, or <c>-ERR CODE "text"</c>). It keeps the
/// licence state and the HWID, finds and watches the device in the background, and counts
/// <c>gen</c> up whenever the device, the module or the licence changes.
/// </summary>
public sealed class DriverState
{
    private readonly DeviceManager _devices;
    private readonly AppConfig _config;
    private readonly Action<AppConfig>? _save;
    private readonly OperationJournal? _journal;
    private readonly DslJobQueue _jobs = new();
    /// <summary>
    /// Not reentrant: code already inside IoAsync must call the device directly, as ReadModuleAsync
    /// does, or it waits on itself forever.
    /// </summary>
    private readonly SemaphoreSlim _io = new(1, 1);
    /// <summary>
    /// Collected once on first use, so a later hardware change does not alter the HWID until the
    /// process restarts.
    /// </summary>
    private readonly Lazy<string> _hwid = new(() => HwId.Display(HwComponentSource.ForCurrentOs().Collect()));
    private Func<LicenseState>? _licenseProvider;
    private LicenseState? _license;
    private ModulePresence? _module;
    private long _gen;

    public DriverState(DeviceManager devices, AppConfig config, Action<AppConfig>? save = null, OperationJournal? journal = null)
    {
        _devices = devices;
        _config = config;
        _save = save;
        _journal = journal;
    }

    /// <summary>
    /// A licence given through SetLicense wins; until then the provider is asked on every read.
    /// </summary>
    public LicenseState? License => _license ?? _licenseProvider?.Invoke();
    public string? Hwid => _hwid.Value;

    /// <summary>The licence services of the running agent (account link, request, delete); null without an agent.</summary>
    public AccountLinker? AccountLinker { get; private set; }
    public Func<CancellationToken, Task<LicenseState>>? RequestLicense { get; private set; }
    public Func<CancellationToken, Task<LicenseState>>? DeleteLicense { get; private set; }

    public void SetLicense(LicenseState state)
    {
        // An unchanged state leaves gen alone, so clients polling gen see no false change.
        if (state == _license) return;
        _license = state;
        Changed();
    }

    public void SetLicenseProvider(Func<LicenseState> provider) => _licenseProvider = provider;

    public void SetLicenseServices(AccountLinker linker, Func<CancellationToken, Task<LicenseState>> request, Func<CancellationToken, Task<LicenseState>> delete)
        => (AccountLinker, RequestLicense, DeleteLicense) = (linker, request, delete);

    /// <summary>Looks for the device now, then every PortDetectSeconds while PortDetect is on.</summary>
    public void StartBackgroundDetection(CancellationToken ct) => _ = Task.Run(async () =>
    {
        // Do-while: one pass always runs, even with PortDetect off. Turning PortDetect off ends
        // the loop after the current wait.
        do
        {
            try
            {
                await DetectAsync(ct);
                // A zero or negative setting becomes one second, so the loop never spins without
                // waiting.
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, _config.PortDetectSeconds)), ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        } while (_config.PortDetect);
    }, CancellationToken.None);

    /// <summary>Drops the device and looks for it again; true when one is open afterwards.</summary>
    public async Task<bool> RescanDeviceAsync(CancellationToken ct = default)
    {
        // Close and detect are two separate IoAsync calls because DetectAsync takes the lock
        // itself. DetectAsync does nothing while the device is busy.
        await IoAsync(() => CloseDeviceAsync(ct), ct);
        await DetectAsync(ct);
        return _devices.Active is not null;
    }

    /// <summary>One DSL command; the reply as the socket sends it.</summary>
    public async Task<string> ExecuteAsync(string line, CancellationToken ct = default)
    {
        // Tokens are split on spaces, so no argument value can contain a space.
        var tokens = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length == 0) return Err("UNKNOWN", "empty command");
        var verb = tokens[0].ToUpperInvariant();
        try
        {
            // Tokens without '=' are left out of args. "a=b=c" gives key a with value "b=c". Keys
            // are lowercased and values kept as sent. A duplicate key throws ArgumentException,
            // which is answered as BADARG.
            var args = tokens.Skip(1).Select(t => t.Split('=', 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0].ToLowerInvariant(), p => p[1]);
            return verb switch
            {
                "PING" => Ping(),
                "IDENT" => Ident(),
                "JOB" => Job(tokens),
                "DEVICE" or "SET" or "READ" or "READALL" when _devices.IsBusy => Err("BUSY", "the device is busy with another operation"),
                "DEVICE" => await DeviceAsync(ct),
                "SET" => await SetAsync(tokens, ct),
                "READ" => await ReadAsync(args, ct),
                "READALL" => ReadAll(args, ct),
                _ => Err("UNKNOWN", "unknown command " + tokens[0]),
            };
        }
        catch (LicenseDeniedException ex)
        {
            return Err("LICENSE", ex.ReasonToken);
        }
        catch (HardwareException ex)
        {
            return Err("HW", ex.Message);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or OverflowException)
        {
            return Err("BADARG", ex.Message);
        }
    }

    private string Ping()
    {
        var active = _devices.Active;
        var reply = new StringBuilder("+OK PONG state=").Append(active is null ? "nodevice" : "ready");
        if (active is not null) reply.Append(" device=").Append(active.Info.Id);
        reply.Append(" gen=").Append(Interlocked.Read(ref _gen)).Append(" busy=").Append(_devices.IsBusy ? 1 : 0);
        // Busy wins over everything else. No device or an absent module gives empty. A device
        // whose module was never read (_module null) gives xcvr:?, not empty.
        reply.Append(" port1=").Append(_devices.IsBusy ? "busy"
            : active is null || _module is { Present: false } ? "empty"
            : _module is { Kind: not TransceiverKind.Unknown } m ? "xcvr:" + KindName(m.Kind)
            : "xcvr:?");
        if (active is not null && BusSpeed.Current(BusSpeed.KindOf(active.Info.Id), _config) is { } speed)
            reply.Append(" speed=").Append(speed);
        return reply.ToString();
    }

    private string Ident()
    {
        // With no licence known, the reply shows the LicenseState.Start values.
        var license = License ?? LicenseState.Start;
        return $"+OK IDENT\nlicense tier={license.Tier} state={license.StatusToken} until={license.UntilText} kind={license.Kind}\nhwid {Hwid}";
    }

    private async Task<string> DeviceAsync(CancellationToken ct)
    {
        if (_devices.Active is not { } active) return NoDevice();
        var id = active.Info.Id;
        // The kind is the id up to the first ':', or the whole id when it has none.
        var kind = id.Split(':')[0];
        var family = DeviceManager.SupportedTypes().FirstOrDefault(t => t.Kind == kind)?.Transport;
        var reply = new StringBuilder($"+OK DEVICE\nid {id}\nkind {kind}\nmodel {Quote(active.Info.Model)}\ntransport ")
            .Append(family switch { DeviceTransportFamily.Usb => "usb", DeviceTransportFamily.Serial => "serial", _ => "virtual" });
        if (active.Status is { } source)
        {
            var status = await IoAsync(() => source.GetDeviceStatusAsync(ct), ct);
            if (status.Status is not null) reply.Append("\nfw ").Append(Quote(status.Status));
            if (status.Detail is not null) reply.Append("\nstatus ").Append(Quote(status.Detail));
        }
        return reply.ToString();
    }

    /// <summary><c>SET device.id KIND_OR_ID</c>: remember the choice and open it.</summary>
    private async Task<string> SetAsync(string[] tokens, CancellationToken ct)
    {
        if (tokens.Length != 3 || !tokens[1].Equals("device.id", StringComparison.OrdinalIgnoreCase))
            return Err("BADARG", "usage: SET device.id KIND_OR_ID");
        // The choice is saved before opening, so it persists even when the open fails.
        _config.DefaultDeviceId = tokens[2];
        _save?.Invoke(_config);
        await IoAsync(async () =>
        {
            // The old device is closed first. If the open throws HardwareException, no device
            // stays open and the caller gets -ERR HW.
            await CloseDeviceAsync(ct);
            await OpenDeviceAsync(tokens[2], ct);
            await ReadModuleAsync(ct);
        }, ct);
        return _devices.Active is { } active ? "+OK SET device.id=" + active.Info.Id : NoDevice();
    }

    private async Task<string> ReadAsync(Dictionary<string, string> args, CancellationToken ct)
    {
        // Table also checks type=SFP. Number accepts decimal or 0x hex, so offset=0x80 means 128.
        var (bank, offset, length) = (Table(args), Number(args.GetValueOrDefault("offset", "0")), Number(args.GetValueOrDefault("len", "1")));
        // The sum is checked only after both bounds pass, so it cannot overflow. Example:
        // offset=0xF0 len=16 ends exactly at 256 and is accepted.
        if (length is < 1 or > 256 || offset is < 0 or > 255 || offset + length > 256)
            return Err("BADARG", "offset and len must stay inside the 256-byte table");
        // Arguments are checked before the device, so a bad request gets BADARG even with no
        // device open.
        if (_devices.Active is null) return NoDevice();
        return "+OK READ " + Convert.ToHexString(await ReadBankAsync(bank, offset, length, ct));
    }

    /// <summary><c>READALL type=SFP port=1</c>: A0 and A2 (512 bytes) as a job.</summary>
    private string ReadAll(Dictionary<string, string> args, CancellationToken ct)
    {
        // Only validates; a wrong type throws FormatException, which is answered as BADARG.
        SfpType(args);
        if (args.GetValueOrDefault("port", "1") != "1") return Err("BADARG", "port must be 1");
        if (_devices.Active is null) return NoDevice();
        // The job gets the connection's token, so cancelling it ends the job as Canceled.
        var job = _jobs.Start(async token =>
        {
            using var lease = await _devices.AcquireForOperationAsync(token);
            // Result layout: A0 bytes 0–255 come first, then A2 as bytes 256–511. One lease spans
            // both reads.
            return [.. await ReadBankAsync("A0", 0, 256, token), .. await ReadBankAsync("A2", 0, 256, token)];
        }, ct);
        return "+OK JOB id=" + job.Id;
    }

    private string Job(string[] tokens)
    {
        // A non-numeric id and an unknown id both get the same BADARG.
        if (tokens.Length != 2 || !int.TryParse(tokens[1], out var id) || _jobs.Find(id) is not { } job)
            return Err("BADARG", "no such job");
        var reply = $"+OK JOB id={job.Id} state={job.State.ToString().ToLowerInvariant()}";
        if (job.Result is { } bytes) reply += " " + Convert.ToHexString(bytes);
        if (job.Error is { } error) reply += " error=" + Quote(error);
        return reply;
    }

    private Task<byte[]> ReadBankAsync(string bank, int offset, int length, CancellationToken ct) =>
        IoAsync(() => _devices.RequireActive().ReadAsync(bank, 0, offset, length, ct), ct);

    private async Task DetectAsync(CancellationToken ct)
    {
        // Checked before waiting for the lock; a skipped pass is retried at the next interval.
        if (_devices.IsBusy) return;
        await IoAsync(async () =>
        {
            if (_devices.Active is null)
            {
                // A saved DefaultDeviceId wins. Discovery skips virtual transports, so a virtual
                // device opens only when chosen explicitly.
                var id = _config.DefaultDeviceId ?? _devices.Discover().FirstOrDefault(d => d.Transport != TransportKind.Virtual)?.Id;
                if (id is null) return;
                // A failed open is dropped silently; the next detection pass tries again.
                try { await OpenDeviceAsync(id, ct); }
                catch (HardwareException) { return; }
            }
            // Also runs for an already open device, so each pass refreshes module presence and
            // notices a lost device.
            await ReadModuleAsync(ct);
        }, ct);
    }

    /// <summary>Device I/O one at a time: detection, DEVICE, SET and reads never cross on the bus.</summary>
    private async Task<T> IoAsync<T>(Func<Task<T>> io, CancellationToken ct)
    {
        // WaitAsync throws before the try, so Release runs only after a successful acquire.
        await _io.WaitAsync(ct);
        try { return await io(); }
        finally { _io.Release(); }
    }

    private Task IoAsync(Func<Task> io, CancellationToken ct) => IoAsync(async () => { await io(); return true; }, ct);

    private async Task OpenDeviceAsync(string id, CancellationToken ct)
    {
        var info = await _devices.OpenAsync(id, ct);
        // Journal entry and gen bump happen only after the open succeeded.
        _journal?.Add(JournalLevel.Success, "ev.device.found", info.Id);
        Changed();
    }

    private async Task CloseDeviceAsync(CancellationToken ct)
    {
        // Without a device this returns early and gen is unchanged.
        if (_devices.Active is null) return;
        await _devices.CloseAsync(ct);
        // Cleared so PING does not report the removed device's module.
        _module = null;
        Changed();
    }

    /// <summary>Reads module presence (and, for a bus that cannot tell the kind, the identifier byte); a failing device is dropped.</summary>
    private async Task ReadModuleAsync(CancellationToken ct)
    {
        if (_devices.Active is not { } active) return;
        ModulePresence? module;
        try
        {
            // With no presence source, module stays null.
            module = active.Presence is { } presence ? await presence.ReadPresenceAsync(ct) : null;
            // Only a present module of unknown kind costs an extra read: byte 0 of A0 goes to
            // Sff8024.Classify.
            if (module is { Present: true, Kind: TransceiverKind.Unknown })
                module = module with { Kind = Sff8024.Classify((await active.ReadAsync("A0", 0, 0, 1, ct))[0]) };
        }
        catch (HardwareException ex)
        {
            // Already inside the I/O lock, so the close is called directly. Detection reopens the
            // device on a later pass.
            await CloseDeviceAsync(ct);
            _journal?.Add(JournalLevel.Warning, "ev.device.lost", active.Info.Id, ex.Message);
            return;
        }
        // ModulePresence compares by value, so an unchanged reading writes no journal line and
        // keeps gen.
        if (module == _module) return;
        // "ev.module.out" is written only when the previous reading had a module present.
        if (module is { Present: true }) _journal?.Add(JournalLevel.Info, "ev.module.in", KindName(module.Kind));
        else if (_module is { Present: true }) _journal?.Add(JournalLevel.Info, "ev.module.out");
        _module = module;
        Changed();
    }

    private void Changed() => Interlocked.Increment(ref _gen);

    private static string Table(Dictionary<string, string> args)
    {
        SfpType(args);
        var table = args.GetValueOrDefault("table", "").ToUpperInvariant();
        // Case-insensitive, because the value was uppercased above.
        return table is "A0" or "A2" ? table : throw new FormatException("table must be A0 or A2");
    }

    private static void SfpType(Dictionary<string, string> args)
    {
        if (!args.GetValueOrDefault("type", "").Equals("SFP", StringComparison.OrdinalIgnoreCase))
            throw new FormatException("type must be SFP");
    }

    /// <summary>
    /// "0x" alone throws FormatException. A negative decimal parses here and is then rejected by
    /// the range check.
    /// </summary>
    private static int Number(string text) => text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
        ? int.Parse(text[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture)
        : int.Parse(text, CultureInfo.InvariantCulture);

    private static string KindName(TransceiverKind kind) => kind switch
    {
        TransceiverKind.SfpPlus => "SFP+",
        TransceiverKind.SfpDd => "SFP-DD",
        TransceiverKind.QsfpDd => "QSFP-DD",
        _ => kind.ToString().ToUpperInvariant(),
    };

    private static string NoDevice() => Err("NODEVICE", "no device is open");

    /// <summary>
    /// Double quotes become single quotes and line breaks become spaces, so the text stays one
    /// quoted field on one line.
    /// </summary>
    private static string Quote(string text) => "\"" + text.Replace('"', '\'').ReplaceLineEndings(" ") + "\"";

    private static string Err(string code, string text) => $"-ERR {code} {Quote(text)}";
}
