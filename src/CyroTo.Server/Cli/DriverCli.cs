using System.Globalization;
using CyroTo.Core;
using CyroTo.Core.Config;
using CyroTo.Core.Hal;
using CyroTo.Core.Licensing;
using CyroTo.Server.Dsl;

namespace CyroTo.Server.Cli;

/// <summary>
/// The driver's terminal commands: <c>help</c>, <c>debug devices</c>, <c>debug selftest</c>,
/// <c>e DSL-LINE</c>, <c>server</c> and <c>service status</c>. Exit codes: 0 success, 1 failure,
/// 2 usage; the self-test returns its own.
/// </summary>
public static class DriverCli
{
    private static readonly string[] Verbs = ["help", "debug", "e", "server", "service"];

    /// <summary>
    /// Returns false for no arguments or for a first word outside Verbs, such as --tray. Those
    /// invocations start the tray app, as the usage text lists.
    /// </summary>
    public static bool IsInvocation(string[] args) =>
        args.Length > 0 && Verbs.Contains(args[0], StringComparer.OrdinalIgnoreCase);

    public static Task<int> RunAsync(string[] args, string programName) => RunAsync(args, programName, CancellationToken.None);

    /// <summary>As <see cref="RunAsync(string[], string)"/>; <paramref name="ct"/> also stops <c>server</c>.</summary>
    internal static async Task<int> RunAsync(string[] args, string programName, CancellationToken ct)
    {
        // Verb and subcommand are compared in lower case, so "DEBUG Devices" works. Missing words
        // become "", which ends in the usage text with exit code 2.
        var verb = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        var sub = args.Length > 1 ? args[1].ToLowerInvariant() : "";
        try
        {
            // The when guards require an ID after selftest and a line after e. Without them the
            // match falls through to usage with code 2.
            return (verb, sub) switch
            {
                ("help", _) => Usage(programName, 0),
                ("debug", "devices") => await WithDevicesAsync(Devices),
                ("debug", "selftest") when args.Length > 2 => await WithDevicesAsync((devices, _, _) => SelfTestAsync(devices, args)),
                ("e", _) when args.Length > 1 => await WithDevicesAsync((devices, config, license) => DslAsync(devices, config, license, string.Join(' ', args[1..]))),
                ("server", _) => await WithDevicesAsync((devices, config, license) => ServeAsync(devices, config, license, ct)),
                ("service", "status") => await StatusAsync(),
                _ => Usage(programName, 2),
            };
        }
        catch (Exception ex) when (ex is HardwareException or LicenseDeniedException or IOException or FormatException)
        {
            Console.Error.WriteLine("error: " + ex.Message);
            return 1;
        }
    }

    private static int Usage(string programName, int code)
    {
        Console.WriteLine($"""
            CyroTo Driver {AppVersion.Current}

            Usage:
              {programName}                      the tray app (--window, --tray, --autostart)
              {programName} help                 this text
              {programName} debug devices        the programmers that can be found
              {programName} debug selftest ID [--write] [--erase] [--report FILE] [--rounds N]
                                               the device test (ID: sim, ch347, sfptotal:COM3, ...)
              {programName} e DSL-LINE           one DSL command against the configured device (e PING, e IDENT,
                                               e READ type=SFP table=A0 offset=0x00 len=16)
              {programName} server               the driver service in the foreground until Ctrl+C
              {programName} service status       is a driver service listening (exit 0 yes, 1 no)
            """);
        return code;
    }

    /// <summary>Settings from disk, a device manager with the configured speeds and the licence wired as the tray does.</summary>
    private static async Task<int> WithDevicesAsync(Func<DeviceManager, AppConfig, LicenseRuntime, Task<int>> run)
    {
        var config = AppConfig.Load();
        // await using disposes the device manager when the command returns or throws.
        await using var devices = new DeviceManager
        {
            BridgeI2cSpeed = config.ParseI2cSpeed(),
            WhistleSclKhz = config.WhistleSpeedKhz,
            WhistleBitBang = config.WhistleBitBang,
        };
        return await run(devices, config, new LicenseRuntime(devices, config));
    }

    private static Task<int> Devices(DeviceManager devices, AppConfig config, LicenseRuntime license)
    {
        foreach (var found in devices.Discover())
            Console.WriteLine($"{found.Id,-28} {found.Model} ({found.Transport})");
        return Task.FromResult(0);
    }

    private static Task<int> SelfTestAsync(DeviceManager devices, string[] args)
    {
        // Returns the argument after the option name. It returns null when the option is absent or
        // is the last argument; for example, "--rounds 5" gives "5".
        string? Option(string name) => Array.FindIndex(args, a => a.Equals(name, StringComparison.OrdinalIgnoreCase)) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        bool Flag(string name) => args.Any(a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
        // Defaults to 3 rounds. A non-numeric value throws FormatException, which RunAsync reports
        // with exit code 1.
        var rounds = Option("--rounds") is { } text ? int.Parse(text, CultureInfo.InvariantCulture) : 3;
        return SelfTest.RunAsync(devices, args[2], Flag("--write"), Option("--report"), rounds, Flag("--erase"));
    }

    private static async Task<int> DslAsync(DeviceManager devices, AppConfig config, LicenseRuntime license, string line)
    {
        // Configuration changes made by the DSL command are saved through c.Save().
        var state = new DriverState(devices, config, static c => c.Save());
        license.Attach(state);
        await state.RescanDeviceAsync();
        var reply = await state.ExecuteAsync(line);
        Console.WriteLine(reply);
        // The exit code is 0 only when the reply starts with "+OK", compared case-sensitively.
        return reply.StartsWith("+OK", StringComparison.Ordinal) ? 0 : 1;
    }

    /// <summary>The service in the foreground, on the tray's launch path, until Ctrl+C or SIGTERM.</summary>
    private static async Task<int> ServeAsync(DeviceManager devices, AppConfig config, LicenseRuntime runtime, CancellationToken ct)
    {
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Setting e.Cancel keeps Ctrl+C from killing the process. The stop token then winds down
        // the server and the finally block runs.
        ConsoleCancelEventHandler cancel = (_, e) => { e.Cancel = true; stop.Cancel(); };
        Console.CancelKeyPress += cancel;
        // SIGTERM is handled the same way. The registration is disposed when the method exits.
        using var term = System.Runtime.InteropServices.PosixSignalRegistration.Create(System.Runtime.InteropServices.PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Cancel(); });
        try
        {
            // Ports are tried in ladder order, starting from the configured port.
            var plan = await ServerLauncher.PrepareAsync(config.Host, ServerPorts.Ladder(config.Port), stop.Token);
            if (plan.Status != LaunchStatus.Bound)
            {
                Console.WriteLine(plan.Status == LaunchStatus.AlreadyRunning
                    ? "A driver service already runs at " + config.UrlFor(plan.Port)
                    : "No free port in " + string.Join(", ", ServerPorts.Ladder(config.Port)));
                // A running instance of this driver counts as success (0); having no free port is
                // failure (1).
                return plan.Status == LaunchStatus.AlreadyRunning ? 0 : 1;
            }
            var journal = new OperationJournal(500);
            journal.Added += entry => Console.WriteLine($"{entry.Time:HH:mm:ss} {entry.Key} {string.Join(' ', entry.Args)}");
            var state = new DriverState(devices, config, static c => c.Save(), journal);
            runtime.Attach(state);
            state.StartBackgroundDetection(stop.Token);
            // The licence loop starts without being awaited, so it runs alongside the RPC server.
            // It is awaited after the server stops, so its exceptions still surface.
            var license = runtime.RunLoopAsync(config.LicenseCheckinInterval, stop.Token);
            await new RpcServer(devices, state).RunAsync(plan.Listener, config.Host, plan.Port, stop.Token,
                () => Console.WriteLine($"CyroTo Driver listens at {config.UrlFor(plan.Port)} (Ctrl+C stops)"));
            await license;
            return 0;
        }
        finally
        {
            // Removing the handler keeps a later Ctrl+C from cancelling stop after the using has
            // disposed it.
            Console.CancelKeyPress -= cancel;
        }
    }

    private static async Task<int> StatusAsync()
    {
        var config = AppConfig.Load();
        foreach (var port in ServerPorts.Ladder(config.Port))
        {
            // The first port in the ladder that answers as our instance wins; if none answers, the
            // exit code is 1.
            if (!await InstanceProbe.IsOurInstanceAsync(config.Host, port))
                continue;
            Console.WriteLine("running at " + config.UrlFor(port));
            return 0;
        }
        Console.WriteLine("not running");
        return 1;
    }
}
