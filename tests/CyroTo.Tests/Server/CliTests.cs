/*
 * Runs the terminal commands through DriverCli.RunAsync with Console.Out captured, after each test
 * has saved a settings file that names the simulator and a free port. The tests check exit codes
 * and printed text: 0 for success, 1 for a refused command, 2 for an unknown one. The xUnit
 * collection keeps these tests from running in parallel with the other tests in the "settings
 * file" collection, since they share that saved settings file.
 */
using System.Text.RegularExpressions;
using CyroTo.Core.Config;
using CyroTo.Server.Cli;

namespace CyroTo.Tests.Server;

/// <summary>The terminal commands as Program hands them on, with the settings of a temp folder.</summary>
[Collection("settings file")]
public class CliTests
{
    /// <summary>
    /// Swaps Console.Out for a synchronized StringWriter so output written from other threads lands
    /// in one buffer, and restores the previous writer in finally so a throwing command leaves the
    /// console intact.
    /// </summary>
    private static async Task<(int Code, string Output)> RunAsync(params string[] args)
    {
        var output = new StringWriter();
        var previous = Console.Out;
        Console.SetOut(TextWriter.Synchronized(output));
        try
        {
            // The output is read only after the command finishes, so it holds everything the
            // command printed.
            return (await DriverCli.RunAsync(args, "cyroto-tray"), output.ToString());
        }
        finally
        {
            Console.SetOut(previous);
        }
    }

    /// <summary>
    /// Uses a free loopback port and turns PortDetect off, then saves, so the commands that follow
    /// see this device and port; the config is returned so a test can compute the expected URL.
    /// </summary>
    private static AppConfig SimConfig()
    {
        var config = new AppConfig { DefaultDeviceId = "sim", Port = ServiceTests.FreePort(), PortDetect = false };
        config.Save();
        return config;
    }

    [Fact]
    public async Task E_runs_one_dsl_command_against_the_configured_device()
    {
        SimConfig();
        // "E" counts as an invocation while the calls below use "e", and "--window" is not a
        // terminal command.
        Assert.True(DriverCli.IsInvocation(["E", "PING"]));
        Assert.False(DriverCli.IsInvocation(["--window"]));

        var (code, output) = await RunAsync("e", "PING");
        Assert.Equal(0, code);
        Assert.StartsWith("+OK PONG state=ready device=sim", output);
        (code, output) = await RunAsync("e", "READ", "type=SFP", "table=A0", "offset=0x00", "len=1");
        // On the simulator, one byte at offset 0 of A0 reads as 03 with exit code 0, while table
        // C0 is rejected as BADARG with exit code 1.
        Assert.Equal((0, "+OK READ 03"), (code, output.Trim()));
        (code, output) = await RunAsync("e", "READ", "type=SFP", "table=C0");
        Assert.Equal(1, code);
        Assert.StartsWith("-ERR BADARG", output);
    }

    [Fact]
    public async Task A_usb_programmer_that_is_not_there_is_refused_and_the_service_still_answers()
    {
        SimConfig();
        // With no CH347 present, the switch fails with HW and exit code 1, and the following PING
        // shows the service still answers, now in state nodevice.
        var (code, output) = await RunAsync("e", "SET", "device.id", "ch347");
        Assert.Equal(1, code);
        Assert.StartsWith("-ERR HW \"CH347: устройство не найдено", output);
        (code, output) = await RunAsync("e", "PING");
        Assert.Equal(0, code);
        Assert.StartsWith("+OK PONG state=nodevice", output);
    }

    [Fact]
    public async Task Selftest_of_the_simulator_passes_writes_and_restores_and_reports()
    {
        SimConfig();
        using var dir = new TempDir();
        var report = Path.Combine(dir.Path, "r.md");

        // Runs two write rounds against the simulator and writes the markdown report into the temp
        // folder; the report must contain every listed section and no FAIL, and an unknown id
        // exits with 1.
        var (code, output) = await RunAsync("debug", "selftest", "sim", "--write", "--rounds", "2", "--report", report);

        Assert.Equal(0, code);
        Assert.Contains("Исходные байты восстановлены и сверены", output);
        var text = File.ReadAllText(report);
        foreach (var section in new[] { "# Проверка программатора: sim", "## 1. Устройство", "## 3. Чтение основных страниц", "## 5. Запись", "## Итог", "Методика пройдена" })
            Assert.Contains(section, text);
        Assert.DoesNotContain("FAIL", text);
        Assert.Equal(1, (await RunAsync("debug", "selftest", "nosuch")).Code);
    }

    [Fact]
    public async Task Help_devices_and_unknown_commands()
    {
        SimConfig();
        var (code, output) = await RunAsync("help");
        Assert.Equal(0, code);
        Assert.Contains("cyroto-tray debug selftest ID", output);
        // An unknown debug subcommand and a bare "service" both exit with 2.
        Assert.Equal(2, (await RunAsync("debug", "nonsense")).Code);
        Assert.Equal(2, (await RunAsync("service")).Code);
        (code, output) = await RunAsync("debug", "devices");
        Assert.Equal(0, code);
        Assert.Contains("sim", output);
    }

    [Fact]
    public async Task Server_serves_the_page_and_instance_on_the_printed_url_until_cancelled()
    {
        var config = SimConfig();
        // service status exits with 1 while no server runs, 0 while it runs and 1 again after it
        // stops.
        Assert.Equal(1, (await RunAsync("service", "status")).Code);
        var output = new StringWriter();
        var previous = Console.Out;
        Console.SetOut(TextWriter.Synchronized(output));
        using var stop = new CancellationTokenSource();
        Task<int> server;
        string url;
        try
        {
            // The server is started without awaiting; the loop polls the captured output every 50
            // ms for up to 20 seconds until "listens at URL" appears, and the console is restored
            // before any assert can throw.
            server = DriverCli.RunAsync(["server"], "cyroto-tray", stop.Token);
            Match match;
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (!(match = Regex.Match(output.ToString(), @"listens at (\S+)")).Success && DateTime.UtcNow < deadline)
                await Task.Delay(50);
            url = match.Groups[1].Value;
        }
        finally
        {
            Console.SetOut(previous);
        }
        // The printed URL must be the one built from the saved free port.
        Assert.Equal(config.UrlFor(config.Port), url);

        using var http = new HttpClient();
        Assert.Contains("<meta name=\"cb-session\"", await http.GetStringAsync(url));
        Assert.StartsWith("cyroto-driver", await http.GetStringAsync(url + "instance"));
        Assert.Equal(0, (await RunAsync("service", "status")).Code);

        // Cancelling the token ends the server, which must return exit code 0.
        stop.Cancel();
        Assert.Equal(0, await server);
        Assert.Equal(1, (await RunAsync("service", "status")).Code);
    }
}
