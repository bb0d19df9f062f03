/*
 * These tests drive the tray App on the headless platform. The first test that needs the app saves
 * a simulator config and launches it, and later tests reuse that same static instance and its
 * running service. A static constructor records every window that opens or closes in a shared
 * list, which the helpers poll to find windows by type. Polling helpers pump the UI dispatcher
 * until a probe succeeds or twenty seconds pass. Menu items and buttons are triggered by raising
 * their click events directly rather than through pointer input.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using CyroTo.Core.Config;
using CyroTo.Core.Licensing;
using CyroTo.Tray;
using CyroTo.Tray.Dialogs;
using CyroTo.Tray.Ui;
using CyroTo.Tests.Server;

namespace CyroTo.Tests.Tray;

/// <summary>The tray app as a user drives it: started by App on a simulator config, windows opened from the tray menu and the tiles.</summary>
[Collection("settings file")]
public class TrayAppTests
{
    /// <summary>
    /// Shared by all tests in the class, so the config saved at the first launch stays in force for
    /// the rest of the run.
    /// </summary>
    private static App? _app;
    /// <summary>
    /// Windows are kept in opening order, so a FirstOrDefault lookup returns the earliest open
    /// window that matches.
    /// </summary>
    private static readonly List<Window> Open = [];

    static TrayAppTests()
    {
        // Class handlers fire for every Window in the process, not only those opened by these
        // tests.
        Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (window, _) => Open.Add((Window)window!));
        Window.WindowClosedEvent.AddClassHandler(typeof(Window), (window, _) => Open.Remove((Window)window!));
    }

    private static async Task<App> LaunchedAsync()
    {
        if (_app is null)
        {
            // The config is saved before Launch so the app starts on the simulator and a free
            // port, with port detection off.
            new AppConfig { DefaultDeviceId = "sim", Port = ServiceTests.FreePort(), StartMinimizedToTray = false, PortDetect = false }.Save();
            _app = (App)Application.Current!;
            _app.Launch(null);
        }
        // Each call awaits Started, so a caller never sees a half-started app.
        await _app.Started;
        return _app;
    }

    /// <summary>
    /// A TextBlock with null text yields "", so the callers can test for exact strings with
    /// Contains.
    /// </summary>
    private static List<string> Texts(ILogical root) =>
        root.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").ToList();

    /// <summary>
    /// Polls every 50 ms for up to 20 seconds. RunJobs drains queued UI work before each probe, so
    /// results posted to the dispatcher become visible. The first non-null result is returned;
    /// otherwise a TimeoutException naming the awaited event is thrown.
    /// </summary>
    private static async Task<T> UntilAsync<T>(Func<T?> probe, string what) where T : class
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < deadline; await Task.Delay(50))
        {
            Dispatcher.UIThread.RunJobs();
            if (probe() is { } found) return found;
        }
        throw new TimeoutException("Never happened: " + what);
    }

    /// <summary>
    /// A true condition maps to "", a non-null marker, and the result is discarded.
    /// </summary>
    private static Task UntilAsync(Func<bool> condition, string what) => UntilAsync(() => condition() ? "" : null, what);

    /// <summary>
    /// With no match given, any open window of type T is accepted, and the type name labels a
    /// timeout.
    /// </summary>
    private static Task<T> WindowAsync<T>(Func<T, bool>? match = null) where T : Window =>
        UntilAsync(() => Open.OfType<T>().FirstOrDefault(w => match?.Invoke(w) ?? true), typeof(T).Name);

    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Matches on the automation name; First throws if no button carries that name.
    /// </summary>
    private static Button Named(ILogical root, string name) =>
        root.GetLogicalDescendants().OfType<Button>().First(b => AutomationProperties.GetName(b) == name);

    private static void Pick(string header)
    {
        // No tray host exists on the headless platform, so the click is raised through the item's
        // exporter bridge interface.
        var item = _app!.Tray!.Menu!.Items.OfType<NativeMenuItem>().First(i => i.Header == header);
        ((INativeMenuItemExporterEventsImplBridge)item).RaiseClicked();
    }

    [AvaloniaFact]
    public async Task The_app_starts_the_service_and_the_status_window_shows_the_simulator_and_the_licence()
    {
        var app = await LaunchedAsync();
        Assert.True(app.Server.IsRunning);
        // A window of an earlier test has its poll timer in that test's dispatcher run: open a fresh one.
        app.Main?.Close();
        var main = app.ShowMain();
        await UntilAsync(() => Texts(main) is var t && t.Contains("Running") && t.Contains("CyroTo Simulator") && t.Contains("Start · active"), "status window");
        // The identifier line reads either as three groups of four uppercase hex digits or as a
        // single em dash.
        Assert.Contains(Texts(main), t => Regex.IsMatch(t, "^[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}$|^—$"));
    }

    [AvaloniaFact]
    public async Task The_tray_menu_and_the_tiles_open_their_windows_and_switch_the_service()
    {
        var app = await LaunchedAsync();
        Pick("Journal");
        var journal = await WindowAsync<JournalWindow>();
        Assert.Contains(Texts(journal), t => t.StartsWith("The service started at localhost:", StringComparison.Ordinal));
        Pick("Settings");
        await WindowAsync<SettingsWindow>();
        // The status window is closed so the menu item has to open it again, and the wait below
        // lasts until app.Main refers to a window.
        app.Main!.Close();
        Pick("Open CyroTo Driver");
        var main = await UntilAsync(() => app.Main, "status window again");
        Click(Named(main, "Help"));
        await WindowAsync<HelpWindow>();
        Click(Named(main, "About"));
        await WindowAsync<AboutWindow>();
        Click(Named(main, "Licence details"));
        var licence = await WindowAsync<LicenseWindow>();
        Assert.Contains("Licensing is inactive in this build: the Start plan applies.", Texts(licence));

        // The same menu item toggles the service: the first pick stops it and the second starts it
        // again.
        Pick("Stop the service");
        await UntilAsync(() => !app.Server.IsRunning, "service stopped");
        Pick("Stop the service");
        await UntilAsync(() => app.Server.IsRunning, "service started again from the same item");
        // A copy is taken because each Close removes its window from Open during the loop.
        foreach (var window in Open.Where(w => w is not MainWindow).ToList()) window.Close();
    }

    [AvaloniaFact]
    public async Task Saving_settings_restarts_the_service_on_the_new_port_and_writes_the_login_entry()
    {
        var app = await LaunchedAsync();
        Pick("Settings");
        var settings = await WindowAsync<SettingsWindow>();
        var port = ServiceTests.FreePort();
        // The port field is the only NumericUpDown with a maximum of 65535. The autostart toggle
        // below is a private field, so it is reached through reflection.
        settings.GetLogicalDescendants().OfType<NumericUpDown>().First(n => n.Maximum == 65535).Value = port;
        ((ToggleSwitch)typeof(SettingsWindow).GetField("_autostartOnLogin", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(settings)!).IsChecked = true;
        // The default button saves the settings.
        Click(settings.GetLogicalDescendants().OfType<Button>().First(b => b.IsDefault));

        await UntilAsync(() => app.Server.IsRunning && app.Server.Port == port, "service on the new port");
        Assert.Equal(port, AppConfig.Load().Port);
        // The login entry sits under the temp XDG_CONFIG_HOME set for the test module, and it is
        // removed again below.
        Assert.Contains("--autostart", File.ReadAllText(Autostart.LinuxEntry));
        Autostart.Apply(false);
        Assert.False(File.Exists(Autostart.LinuxEntry));
    }

    [AvaloniaFact]
    public async Task The_device_window_lists_the_types_and_sets_the_simulator()
    {
        var app = await LaunchedAsync();
        // The active device is closed first, so connecting the simulator below has to set it up
        // again.
        await app.Server.Devices!.CloseAsync();
        Click(Named(app.ShowMain(), "Programmer details"));
        var window = await WindowAsync<DeviceWindow>();
        var types = window.GetLogicalDescendants().OfType<ComboBox>().First(c => AutomationProperties.GetName(c) == "Programmer type");
        var names = types.ItemsSource!.Cast<string>().ToList();
        // The order of the programmer types is part of the assertion.
        Assert.Equal(["CyroTo Simulator", "SFP_Total", "SFPTotal Whistle", "CH347", "CP2112", "CP210x USBXpress", "FTDI FT232H (MPSSE)"], names);

        types.SelectedIndex = names.IndexOf("CyroTo Simulator");
        Click(window.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == "Connect"));
        await UntilAsync(() => Texts(window).Contains("The programmer is connected") && Texts(window).Contains("SFP module inserted"), "simulator connected");
        Assert.Equal("sim", app.Server.Devices!.Active?.Info.Id);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_simulated_release_is_reported_and_refused_for_installation()
    {
        var app = await LaunchedAsync();
        // This variable makes the update check report version 9.9.9 as a simulated release.
        Environment.SetEnvironmentVariable("CYROTO_SIMULATE_UPDATE", "9.9.9");
        try
        {
            // Not awaited yet, because the check waits on the dialogs that the test clicks through
            // below.
            var check = app.CheckUpdatesAsync(interactive: true);
            var ask = await WindowAsync<MessageDialog>(d => d.Title == "Version 9.9.9 is available");
            // The right edge of every text block must lie inside the dialog's width, so no text
            // runs past the window.
            Assert.All(ask.GetLogicalDescendants().OfType<TextBlock>(), t => Assert.True(t.TranslatePoint(new Point(t.Bounds.Width, 0), ask)!.Value.X <= ask.Bounds.Width));
            Click(ask.GetLogicalDescendants().OfType<Button>().First(b => b.IsDefault));
            var said = await WindowAsync<MessageDialog>(d => Texts(d).Contains("This is a simulated release: nothing is installed."));
            Click(said.GetLogicalDescendants().OfType<Button>().First(b => b.IsDefault));
            await check;
            Assert.True(app.Server.IsRunning);
            Assert.NotNull(AppConfig.Load().LastUpdateCheckUtc);
        }
        finally
        {
            // Cleared in finally so that later checks see no simulated release.
            Environment.SetEnvironmentVariable("CYROTO_SIMULATE_UPDATE", null);
        }
    }

    [AvaloniaFact]
    public void Every_key_the_sources_use_is_in_both_string_tables()
    {
        // Walks up from the output folder to the folder that holds the solution file.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "CyroTo.sln"))) root = Path.GetDirectoryName(root)!;
        // Collects quoted dotted literals that start with a lowercase letter from the sources,
        // e.g. "tile.help", and drops file names such as "icon.png". It then adds the keys that
        // are built at runtime: the licence status tokens, the driver advice entries, the tiers
        // and device.id.
        var keys = new[] { "CyroTo.Tray", "CyroTo.Server" }
            .SelectMany(part => Directory.EnumerateFiles(Path.Combine(root, "src", part), "*.cs", SearchOption.AllDirectories))
            .Where(file => !Path.GetRelativePath(root, file).Split(Path.DirectorySeparatorChar).Any(dir => dir is "obj" or "bin"))
            .SelectMany(file => Regex.Matches(File.ReadAllText(file), "\"([a-z][a-zA-Z0-9]*(?:\\.[a-zA-Z0-9]+)+)\"").Select(m => m.Groups[1].Value))
            .Where(key => !Regex.IsMatch(key, "\\.(dll|png|svg|json|desktop|plist|txt|id)$|^(device\\.id|ev\\.)$"))
            .Concat(Enum.GetValues<LicenseStatus>().SelectMany(s => new[] { "j.lic.", "lic.about." }.Select(p => p + new LicenseState("pro", s, "anon", null, false, false, null).StatusToken)))
            .Concat(new[] { "native", "libusb", "wch", "ftdi", "ch347", "zadig", "usbxpress", "unsupported", "unknown" }.Select(a => "driver.advice." + a))
            .Concat(["j.tier.start", "j.tier.pro", "device.id"])
            .Distinct().ToList();
        // Confirms that the scan really found a known key.
        Assert.Contains("ev.module.in", keys);
        foreach (var code in new[] { "en", "ru" })
        {
            var table = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(root, "src", "CyroTo.Tray", "Assets", "Strings", code + ".json")))!;
            // Every key must appear in both the English and the Russian table.
            Assert.Empty(keys.Where(k => !table.ContainsKey(k)));
        }
    }

    [AvaloniaFact]
    public void A_language_change_re_renders_bound_text_and_plurals_follow_each_language()
    {
        var window = new Window();
        Loc.Bind(window, Window.TitleProperty, "journal.title");
        var text = Loc.Text("tile.help");
        // Switching the language re-renders the bound title and the TextBlock returned by
        // Loc.Text.
        Loc.Set("ru");
        try
        {
            Assert.Equal(("Журнал", "Справка"), (window.Title, text.Text));
            // Russian uses three forms: 1 and 21 take one form, 2 another, and 5 and 12 a third.
            Assert.Equal(["1 запись", "2 записи", "5 записей", "21 запись", "12 записей"], new[] { 1, 2, 5, 21, 12 }.Select(n => Loc.Plural("journal.count", n)));
            Assert.Equal("https://docs.cyroto.example/ru/start", Loc.DocsUrl("start"));
        }
        finally
        {
            // Restored in finally so that other tests keep English.
            Loc.Set("en");
        }
        Assert.Equal("Journal", window.Title);
        Assert.Equal(["1 entry", "2 entries", "21 entries"], new[] { 1, 2, 21 }.Select(n => Loc.Plural("journal.count", n)));
        // A key missing from the tables comes back unchanged.
        Assert.Equal("Unknown.key", Loc.T("Unknown.key"));
    }
}
