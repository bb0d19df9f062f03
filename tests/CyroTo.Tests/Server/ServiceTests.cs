/*
 * Gives each test its own driver service: InitializeAsync builds a DriverState over a
 * DeviceManager whose HID and USB enumerators are one FakeUsbWorld, rescans so the simulator
 * becomes the active device, binds a port through ServerLauncher and starts RpcServer, waiting
 * until it reports listening. Tests then talk to it through DriverClient, a raw WebSocket or HTTP,
 * and check replies, journal entries and saved configs. DisposeAsync cancels the server, awaits it
 * and only then disposes the devices.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using CyroTo.Core;
using CyroTo.Core.Config;
using CyroTo.Core.Devices.Bridges;
using CyroTo.Core.Licensing;
using CyroTo.Server;
using CyroTo.Server.Dsl;
using CyroTo.Tests.Fakes;
using CyroTo.Tray.Rpc;

namespace CyroTo.Tests.Server;

/// <summary>The driver service as the tray talks to it: RpcServer + DriverState over the simulator, through the real DriverClient.</summary>
public sealed class ServiceTests : IAsyncLifetime
{
    /// <summary>
    /// Passed to RpcServer.RunAsync; cancelling it in DisposeAsync is what ends the server.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private readonly OperationJournal _journal = new(50);
    private readonly AppConfig _config = new() { DefaultDeviceId = "sim", PortDetect = false };
    private readonly FakeUsbWorld _world = new();
    private readonly DeviceManager _devices;
    /// <summary>
    /// DriverState gets _saved.Add as its save callback, so each config it saves is collected here
    /// instead of being written to disk, and tests can count the saves.
    /// </summary>
    private readonly List<AppConfig> _saved = [];
    private DriverState _state = null!;
    private Task _run = Task.CompletedTask;
    private int _port;

    /// <summary>
    /// The same FakeUsbWorld serves as both enumerators, so a test plugs in a device by adding a
    /// factory to one of its dictionaries.
    /// </summary>
    public ServiceTests() => _devices = new(_world, _world);

    /// <summary>
    /// Binds port 0 so the OS picks a free loopback port, reads the port number and releases it for
    /// the caller.
    /// </summary>
    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public async Task InitializeAsync()
    {
        _state = new DriverState(_devices, _config, _saved.Add, _journal);
        // Must succeed because the config names sim; otherwise every test would start without a
        // device.
        Assert.True(await _state.RescanDeviceAsync());
        // The ladder starts at a free port, so the plan has to bind rather than find an existing
        // instance.
        var plan = await ServerLauncher.PrepareAsync("localhost", ServerPorts.Ladder(FreePort()));
        Assert.Equal(LaunchStatus.Bound, plan.Status);
        _port = plan.Port;
        var listening = new TaskCompletionSource();
        // listening.SetResult is the callback, and awaiting its task keeps tests from connecting
        // before the server listens; the server task itself is kept in _run.
        _run = new RpcServer(_devices, _state).RunAsync(plan.Listener, "localhost", _port, _stop.Token, listening.SetResult);
        await listening.Task;
    }

    public async Task DisposeAsync()
    {
        _stop.Cancel();
        // Awaiting the server first means no command is still using the devices when they are
        // disposed.
        await _run;
        await _devices.DisposeAsync();
    }

    private async Task<DriverClient> ConnectAsync()
    {
        var client = new DriverClient();
        await client.ConnectAsync("localhost", _port);
        return client;
    }

    [Fact]
    public async Task The_tray_client_connects_and_every_command_answers_over_the_simulator()
    {
        await using var client = await ConnectAsync();

        var ping = await client.PingAsync();
        // The simulator reports ready, not busy, an SFP module in port 1 and no speed field.
        Assert.Equal(("PONG", "ready", "sim", "0", "xcvr:SFP"), (ping.Tag, ping.Field("state"), ping.Field("device"), ping.Field("busy"), ping.Field("port1")));
        Assert.Null(ping.Field("speed"));

        var ident = await client.IdentAsync();
        Assert.Equal("tier=start state=active until=- kind=anon", ident.BodyValue("license"));
        // The hwid is either three groups of four uppercase hex digits or a single em dash.
        Assert.Matches("^[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}$|^—$", ident.BodyValue("hwid"));

        var device = await client.DeviceAsync();
        Assert.Equal(("sim", "virtual", "\"CyroTo Simulator\"", "\"sim-1.0\"", "\"ok\""),
            (device.BodyValue("kind"), device.BodyValue("transport"), device.BodyValue("model"), device.BodyValue("fw"), device.BodyValue("status")));

        Assert.Equal("03", (await client.ReadAsync("A0", 0, 1)).Hex);
        // Bytes 20 to 25 of A0 decode as the ASCII text CYROTO.
        Assert.Equal("CYROTO", Encoding.ASCII.GetString(Convert.FromHexString((await client.ReadAsync("A0", 20, 6)).Hex!)));

        // ReadAllAsync only starts a job; JobAsync is polled until its state leaves "running", and
        // a finished job carries 512 bytes in hex.
        var job = await client.ReadAllAsync("SFP");
        DslReply state;
        do state = await client.JobAsync(job.Field("id")!);
        while (state.Field("state") == "running");
        Assert.Equal("done", state.Field("state"));
        Assert.Equal(512, Convert.FromHexString(state.Hex!).Length);

        // Setting the device, even to the same id, saves exactly one config and changes the gen
        // field that PING reports.
        var gen = ping.Field("gen");
        Assert.True((await client.SendAsync("SET device.id sim")).Ok);
        Assert.Equal("sim", Assert.Single(_saved).DefaultDeviceId);
        Assert.NotEqual(gen, (await client.PingAsync()).Field("gen"));

        using var http = new HttpClient();
        Assert.StartsWith("cyroto-driver", await http.GetStringAsync($"http://localhost:{_port}/instance"));
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"http://localhost:{_port}/nothing")).StatusCode);
        // Two found/module-in pairs: one from the rescan in InitializeAsync and one from the SET
        // above.
        Assert.Equal(["ev.device.found", "ev.module.in", "ev.device.found", "ev.module.in"], _journal.Snapshot().Select(e => e.Key));
    }

    [Fact]
    public async Task A_socket_without_the_session_token_gets_auth()
    {
        // No HELLO with the real session token is ever sent, so every line, including a HELLO with
        // a guessed session, gets -ERR AUTH. Say sends one text frame and reads a single reply
        // frame of at most 4096 bytes.
        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri($"ws://localhost:{_port}/dsl"), default);
        async Task<string> Say(string line)
        {
            await socket.SendAsync(Encoding.UTF8.GetBytes(line), WebSocketMessageType.Text, true, default);
            var buffer = new byte[4096];
            var got = await socket.ReceiveAsync(buffer, default);
            return Encoding.UTF8.GetString(buffer, 0, got.Count);
        }

        Assert.StartsWith("-ERR AUTH", await Say("PING"));
        Assert.StartsWith("-ERR AUTH", await Say("HELLO session=guess proto=1"));
        Assert.StartsWith("-ERR AUTH", await Say("IDENT"));
    }

    [Fact]
    public async Task Errors_come_back_as_codes_busy_nodevice_badarg_unknown_license()
    {
        await using var client = await ConnectAsync();
        // Maps successful replies to "OK" so success and error codes compare as one string.
        string Code(DslReply r) => r.Ok ? "OK" : r.Code;

        // While this lease from AcquireForOperationAsync is held, PING shows busy=1 and
        // port1=busy, and a READ is refused with BUSY; disposing it at the end of the block frees
        // the device again.
        using (await _devices.AcquireForOperationAsync())
        {
            var ping = await client.PingAsync();
            Assert.Equal(("1", "busy"), (ping.Field("busy"), ping.Field("port1")));
            Assert.Equal("BUSY", Code(await client.ReadAsync("A0", 0, 1)));
        }
        // BADARG cases: unknown table B0, a range past the 256-byte table (0xF0 + 32 = 272), a
        // QSFP request, a repeated table argument and a job id that does not exist.
        Assert.Equal("BADARG", Code(await client.SendAsync("READ type=SFP table=B0 offset=0x00 len=1")));
        Assert.Equal("BADARG", Code(await client.SendAsync("READ type=SFP table=A0 offset=0xF0 len=32")));
        Assert.Equal("BADARG", Code(await client.SendAsync("READ type=QSFP table=A0 offset=0 len=1")));
        Assert.Equal("BADARG", Code(await client.SendAsync("READ type=SFP table=A0 table=A2 offset=0 len=1")));
        Assert.Equal("BADARG", Code(await client.JobAsync("99")));
        Assert.Equal("UNKNOWN", Code(await client.SendAsync("FLASH everything")));
        Assert.Equal("HW", Code(await client.SendAsync("SET device.id cp2112")));
        // Writing a pointer and one data byte, then stopping, leaves this module NACKing its
        // address for the next 1000 starts; with a CP210x over it registered, switching to cp210x
        // ends in NODEVICE.
        var busy = new FakeModule { WriteCycleNacks = 1000 };
        _ = busy.Start(0xA0) && busy.Write(0) && busy.Write(0);
        busy.Stop();
        _world.Usb[(Cp210xI2cBus.VendorId, Cp210xI2cBus.ProductId)] = () => new FakeCp210x(busy);
        Assert.Equal("NODEVICE", Code(await client.SendAsync("SET device.id cp210x")));

        Assert.Equal("NODEVICE", Code(await client.DeviceAsync()));
        Assert.Equal("nodevice", (await client.PingAsync()).Field("state"));
        // The rescan fails while the config still names cp210x and succeeds once it names sim
        // again.
        Assert.False(await _state.RescanDeviceAsync());
        _config.DefaultDeviceId = "sim";
        Assert.True(await _state.RescanDeviceAsync());

        // Writes 0x11 at A0 offset 0 straight through the active device, bypassing the DSL.
        await _devices.RequireActive().WriteAsync("A0", 0, 0, [0x11]);
        // Under the Start licence, a two-byte read is refused with LICENSE formfactor, while a
        // one-byte read still returns the byte written above.
        _devices.LicenseProvider = () => LicenseState.Start;
        var denied = await client.ReadAsync("A0", 0, 2);
        Assert.Equal(("LICENSE", "formfactor"), (denied.Code, denied.Message));
        Assert.Equal("11", (await client.ReadAsync("A0", 0, 1)).Hex);
    }

    [Fact]
    public async Task The_launcher_skips_a_foreign_listener_and_finds_our_own_instance()
    {
        // The foreign listener holds a port that answers but is not our service; PrepareAsync must
        // pass over it and report our running instance at _port, and with only the foreign port on
        // offer it finds no port at all.
        var foreign = new TcpListener(IPAddress.Loopback, FreePort());
        foreign.Start();
        try
        {
            var taken = ((IPEndPoint)foreign.LocalEndpoint).Port;
            var plan = await ServerLauncher.PrepareAsync("localhost", [taken, _port, FreePort()]);
            Assert.Equal((LaunchStatus.AlreadyRunning, _port), (plan.Status, plan.Port));
            Assert.Equal(LaunchStatus.NoPortAvailable, (await ServerLauncher.PrepareAsync("localhost", [taken])).Status);
        }
        finally
        {
            foreign.Stop();
        }
        // The ladder stops at 65535, so starting at 65534 gives only two ports, while 27180 gives
        // ten consecutive ones.
        Assert.Equal([65534, 65535], ServerPorts.Ladder(65534));
        Assert.Equal(Enumerable.Range(27180, 10), ServerPorts.Ladder(27180));
    }

    [Fact]
    public void The_journal_keeps_only_its_capacity_and_tells_the_window()
    {
        // With capacity 3, five adds keep only ev.2 to ev.4 and the newest keeps its argument;
        // Added still fires for all five, and Clear empties the journal and fires Cleared once.
        var journal = new OperationJournal(3);
        var seen = new List<string>();
        var cleared = 0;
        journal.Added += e => seen.Add(e.Key);
        journal.Cleared += () => cleared++;
        for (var i = 0; i < 5; i++) journal.Add(JournalLevel.Info, "ev." + i, i.ToString());
        Assert.Equal(["ev.2", "ev.3", "ev.4"], journal.Snapshot().Select(e => e.Key));
        Assert.Equal(["4"], journal.Snapshot()[^1].Args);
        Assert.Equal(5, seen.Count);
        journal.Clear();
        Assert.Empty(journal.Snapshot());
        Assert.Equal(1, cleared);
    }
}
