using Avalonia;
using CyroTo.Core;
using CyroTo.Server;
using CyroTo.Core.Config;
using CyroTo.Core.Licensing;
using CyroTo.Core.Usb;
using CyroTo.Server.Cli;
using CyroTo.Server.Dsl;
using System.Runtime.InteropServices;

namespace CyroTo.Tray;

/// <summary>
/// Tray-driver entry point. The binary is single and switches by arguments: no
/// arguments / <c>--tray</c> / a bare <c>--window</c> — the tray with the status window;
/// automation commands (<c>help</c>, <c>debug …</c>, <c>e …</c>, <c>server …</c>,
/// <c>service …</c>) — again the driver, but in the terminal. Command mode does not start any
/// GUI.
/// </summary>
internal static class Program
{
    /// <summary>Entry point.</summary>
    /// <returns>The exit code.</returns>
    [STAThread]
    public static int Main(string[] args)
    {
        // This check runs before any Avalonia setup, so command mode never initialises the GUI.
        if (DriverCli.IsInvocation(args))
            return RunCommandLine(args);

        App.ShowWindowOnStart = args.Any(a => a.Equals("--window", StringComparison.OrdinalIgnoreCase));
        App.LaunchedAfterUpdate = args.Any(a => a.Equals("--post-update", StringComparison.OrdinalIgnoreCase));
        int idIndex = Array.FindIndex(args, a => a.Equals("--update-id", StringComparison.OrdinalIgnoreCase));
        // If --update-id is the last argument, the result is null. For example, ["--post-update",
        // "--update-id", "abc"] gives "abc".
        App.PostUpdateTransactionId = (idIndex >= 0 && idIndex + 1 < args.Length) ? args[idIndex + 1] : null;
        // The driver was launched by the OS login autostart.
        App.LaunchedByAutostart = args.Any(a => a.Equals("--autostart", StringComparison.OrdinalIgnoreCase));
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        return 0;
    }

    /// <summary>Avalonia entry point — also called by the UI designer.</summary>
    /// <returns>Configured application builder.</returns>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .With(new Avalonia.X11PlatformOptions { WmClass = "cyroto-driver" })
            .LogToTrace(Avalonia.Logging.LogEventLevel.Warning);

    /// <summary>Runs a driver command in the terminal with the window-process exit contract.</summary>
    /// <returns>The command exit code.</returns>
    private static int RunCommandLine(string[] args)
    {
        // A windowed binary has no console of its own; we attach/allocate the console only
        // now, when the command-line mode is determined.
        bool hostedConsole = OperatingSystem.IsWindows() && WindowsConsole.Attach();
        // Program name in the help — the current file name.
        string programName = Path.GetFileNameWithoutExtension(Environment.ProcessPath) is { Length: > 0 } name
            ? name : "cyroto";
        int code = DriverCli.RunAsync(args, programName).GetAwaiter().GetResult();
        // The pause applies only to a console this process created. An attached shell console or
        // redirected output ends without waiting.
        if (hostedConsole)
        {
            Console.WriteLine();
            Console.Write("Нажмите любую клавишу…");
            // Console.ReadKey throws when input is redirected.
            try { Console.ReadKey(true); } catch { /* there is no console input (redirection) */ }
        }
        return code;
    }

    /// <summary>Attaches the process to a console for the terminal mode of a windowed binary.</summary>
    private static class WindowsConsole
    {
        /// <summary>
        /// ATTACH_PARENT_PROCESS is (DWORD)-1, and STD_OUTPUT_HANDLE is -11 in the Win32 API.
        /// </summary>
        private const int AttachParentProcess = -1;
        private const int StdOutputHandle = -11;

        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int processId);

        [DllImport("kernel32.dll")]
        private static extern bool AllocConsole();

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetStdHandle(int stdHandle);

        /// <summary>Attaches to the parent console (a shell started the driver) or allocates one (double-click).</summary>
        /// <returns>True if a console was allocated by the call; false if output already has somewhere to go.</returns>
        public static bool Attach()
        {
            // Output is already redirected (pipe/file) — Console.* works without any console.
            IntPtr stdout = GetStdHandle(StdOutputHandle);
            // A non-null handle other than INVALID_HANDLE_VALUE (-1) means stdout is already
            // redirected to a pipe or file.
            if (stdout != IntPtr.Zero && stdout != new IntPtr(-1))
                return false;
            if (AttachConsole(AttachParentProcess))
                return false;       // the usual path: a console of the parent process
            // This returns true only when a new console window was created. The caller then pauses
            // so the window does not close before the output is read.
            return AllocConsole();  // double-click: our own console window
        }
    }
}

/// <summary>
/// The whole driver server as one object: it starts the <see cref="RpcServer"/> on the first free
/// port of the service's own ladder (see <see cref="ServerPorts"/>) and the
/// <see cref="DeviceManager"/> (the single point of entry for microcontrollers), and stops them
/// together. Used by the tray application.
/// </summary>
public sealed class ServerHost
{
    private readonly AppConfig _config;
    private DeviceManager? _devices;
    private CancellationTokenSource? _cts;
    private Task? _run;
    private Task? _license;
    private DriverState? _dslState;
    private LicenseAgent? _licenseAgent;

    /// <summary>The device journal of the driver — feeds the window Journal tab.</summary>
    public OperationJournal Journal { get; } = new(500);

    // --- License surface for the window ---
    /// <summary>Raised from the licence poll loop when the licence state changes.</summary>
    public event Action<LicenseState>? LicenseReported;

    /// <summary>The current licence state.</summary>
    public LicenseState? License => _dslState?.License;

    /// <summary>The driver-generated HWID the licence key is bound to.</summary>
    public string? Hwid => _dslState?.Hwid;

    /// <summary>True when a licence agent is configured.</summary>
    public bool LicensingActive => _licenseAgent is not null;

    /// <summary>The account-less request/confirm flow — null while the driver is stopped.</summary>
    public AccountLinker? AccountLinker => IsRunning ? _licenseAgent?.AccountLinker : null;

    /// <summary>Details of the current licence (valid until date).</summary>
    public LicenseDetails? DescribeLicense() => _licenseAgent?.Describe();

    /// <summary>Re-scans the device; null while the driver is stopped.</summary>
    public async Task<bool?> RescanDeviceAsync()
    {
        // Null signals a stopped driver, which is distinct from a false rescan result.
        if (!IsRunning || _dslState is null) return null;
        return await _dslState.RescanDeviceAsync(_cts?.Token ?? CancellationToken.None);
    }

    /// <summary>Requests a licence; null while the driver is stopped or licensing is not configured.</summary>
    public async Task<LicenseState?> RequestLicenseAsync()
    {
        // Null covers both a stopped driver and an unconfigured licence agent.
        if (!IsRunning || _licenseAgent is null) return null;
        return await _licenseAgent.RequestAsync(_cts?.Token ?? CancellationToken.None);
    }

    /// <summary>Initializes a host for the given configuration (the server is not started yet).</summary>
    public ServerHost(AppConfig config) => _config = config;

    /// <summary>True while the HTTP server is listening.</summary>
    public bool IsRunning => _run is { IsCompleted: false };

    /// <summary>The port under which the server is actually listening (an alternative may differ from the configured one).</summary>
    public int Port { get; private set; }

    /// <summary>The service URL.</summary>
    public string Url => _config.UrlFor(Port == 0 ? _config.Port : Port);

    /// <summary>The device manager — the single point of entry for microcontrollers (kept for the tray integration).</summary>
    public DeviceManager? Devices => _devices;

    /// <summary>The current server state (see <see cref="ServerState"/>).</summary>
    public ServerState State { get; private set; }

    /// <summary>The endpoint for logs: the server address <c>host:port</c>.</summary>
    public string Endpoint => $"{_config.Host}:{(Port == 0 ? _config.Port : Port)}";

    /// <summary>Was the service stopped after an explicit user command (so it must not be started automatically).</summary>
    public bool StoppedByUser { get; private set; }

    /// <summary>Text of the last start error or null.</summary>
    public string? Error { get; private set; }

    /// <summary>
    /// Starts the HTTP server on the port of the service's own ladder — the preferred port first,
    /// then the following ones (see <see cref="ServerPorts"/>) - and starts the device manager.
    /// Start rules:
    /// <list type="bullet">
    /// <item><description>a server is already listening — <see cref="StartOutcome.AlreadyRunning"/>;</description></item>
    /// <item><description>none of the ladder ports is free — <see cref="StartOutcome.NoPortAvailable"/>.</description></item>
    /// </list>
    /// </summary>
    /// <returns>The start outcome.</returns>
    public async Task<StartOutcome> StartAsync()
    {
        StoppedByUser = false;
        // StoppedByUser is cleared before any early return, so every start attempt re-enables
        // automatic starting, including ones that end as AlreadyRunning or NoPortAvailable.
        if (IsRunning) return StartOutcome.Started;
        // A server that died leaves its device manager, detection and licence loop behind: release them first.
        if (_devices is not null) await StopAsync();
        var cts = new CancellationTokenSource();
        // Common launch path with the CLI: port selection and binding (see ServerLauncher).
        LaunchPlan plan = await ServerLauncher.PrepareAsync(
            _config.Host, ServerPorts.Ladder(_config.Port), cts.Token);

        // Port takes the other server's port so Url and Endpoint point at it. No device manager or
        // licence loop is created in this case.
        if (plan.Status == LaunchStatus.AlreadyRunning)
        {
            // A server is already listening — start nothing.
            Port = plan.Port;
            State = ServerState.AlreadyRunning;
            cts.Dispose();
            return StartOutcome.AlreadyRunning;
        }
        // Port keeps its previous value, so Url and Endpoint fall back to the configured port
        // while it is 0.
        if (plan.Status == LaunchStatus.NoPortAvailable)
        {
            State = ServerState.NoPort;
            Journal.Add(JournalLevel.Error, "ev.service.noport");
            cts.Dispose();
            return StartOutcome.NoPortAvailable;
        }

        Port = plan.Port;
        _devices = new DeviceManager(null, null)
        {
            BridgeI2cSpeed = _config.ParseI2cSpeed(),
            WhistleSclKhz = _config.WhistleSpeedKhz,
            WhistleBitBang = _config.WhistleBitBang
        };
        _cts = cts;
        // The background detection and licence loop below share _cts.Token, so a single Cancel in
        // StopAsync ends all of them.
        _dslState = new DriverState(_devices, _config, static c => c.Save(), journal: Journal);
        _dslState.StartBackgroundDetection(_cts.Token);
        var server = new RpcServer(_devices, _dslState);
        // The licence agent is wired before the server loop starts.
        var runtime = new LicenseRuntime(
            _devices, _config, onState: s => LicenseReported?.Invoke(s));
        runtime.Attach(_dslState);
        _licenseAgent = runtime.Agent;
        if (_licenseAgent is not null)
            _license = runtime.RunLoopAsync(_config.LicenseCheckinInterval, _cts.Token);
        // IsRunning reflects only the HTTP server; _license runs alongside without gating the UI.
        var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        State = ServerState.Running;
        Error = null;
        // IsRunning depends on _run, so it only becomes true once this task exists. State is set
        // to Running beforehand so a crash inside ServeAsync can still overwrite it with Error.
        _run = Task.Run(() => ServeAsync());

        async Task ServeAsync()
        {
            try
            {
                await server.RunAsync(plan.Listener, _config.Host, plan.Port, cts.Token, onListening: () => ready.TrySetResult());
                // When RunAsync returns without cancellation, it is reported as a crash. Otherwise
                // State would stay Running while nothing listens.
                if (!cts.IsCancellationRequested)
                    throw new IOException("HTTP-сервер неожиданно завершился");
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                State = ServerState.Error;
                // The server's failures go through the same journal as the device events.
                Journal.Add(JournalLevel.Error, "ev.service.crashed", ex.Message);
            }
            finally { ready.TrySetResult(); }
        }

        await ready.Task;
        // ready is completed either by onListening or by the finally block, so this await cannot
        // hang. If the server failed before or right after binding, State is Error and _run is
        // finished.
        if (!IsRunning || State != ServerState.Running)
        {
            // StopAsync always overwrites State with Stopped. Saving it first keeps the Error
            // state visible after the cleanup.
            var failed = State;
            await StopAsync();
            State = failed;
            return StartOutcome.Failed;
        }
        Journal.Add(JournalLevel.Success, "ev.service.started", $"{_config.Host}:{plan.Port}");
        return StartOutcome.Started;
    }

    /// <summary>Stops the HTTP server and the device manager.</summary>
    /// <param name="byUser">True if the stop is an explicit user command.</param>
    public async Task StopAsync(bool byUser = false)
    {
        if (byUser) StoppedByUser = true;
        // This is captured before cancelling, so "stopped" is journaled only when a listener was
        // actually up. It is not journaled for cleanup after a failed start.
        bool wasRunning = IsRunning;
        _cts?.Cancel();
        if (_run is not null)
        {
            try { await _run; } catch { /* ignore */ }
        }
        if (_license is not null)
        {
            try { await _license; } catch { /* ignore */ }
        }
        // The device manager is disposed only after the server and licence loops have finished,
        // since both use it.
        if (_devices is not null) await _devices.DisposeAsync();
        _run = null;
        _license = null;
        _devices = null;
        State = ServerState.Stopped;
        if (wasRunning) Journal.Add(JournalLevel.Info, "ev.service.stopped");
    }

    /// <summary>Restarts the driver.</summary>
    public async Task RestartAsync()
    {
        // StopAsync runs without byUser, so a restart does not mark the service as user-stopped.
        await StopAsync();
        await StartAsync();
    }
}
