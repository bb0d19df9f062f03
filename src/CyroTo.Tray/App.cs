using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using CyroTo.Core;
using CyroTo.Core.Config;
using CyroTo.Core.Licensing;
using CyroTo.Core.Update;
using CyroTo.Tray.Dialogs;
using CyroTo.Tray.Ui;

namespace CyroTo.Tray;

/// <summary>
/// The tray application: loads the settings, runs one <see cref="ServerHost"/>, shows the tray icon and
/// the status window, opens the other windows from it, and checks for and installs updates.
/// </summary>
public sealed class App : Application
{
    public static bool ShowWindowOnStart { get; set; }
    public static bool LaunchedAfterUpdate { get; set; }
    public static string? PostUpdateTransactionId { get; set; }
    public static bool LaunchedByAutostart { get; set; }

    private readonly Dictionary<Type, Window> _windows = new();
    private Task _serviceSwitch = Task.CompletedTask;
    private IClassicDesktopStyleApplicationLifetime? _desktop;
    /// <summary>
    /// Set in Launch before anything reads it.
    /// </summary>
    private AppConfig _config = null!;
    private string? _licenseNotice;

    internal ServerHost Server { get; private set; } = null!;
    internal MainWindow? Main { get; private set; }
    internal TrayIcon? Tray { get; private set; }

    /// <summary>Finishes once the service has started (or failed to) and the update start is settled.</summary>
    internal Task Started { get; private set; } = Task.CompletedTask;

    public static WindowIcon LoadIcon() => new(AssetLoader.Open(new Uri("avares://cyroto-tray/Assets/cyroto.png")));

    /// <summary>Opens a web address in the system's browser; a missing browser is not an error of the driver.</summary>
    public static void OpenUrl(string url)
    {
        try
        {
            if (OperatingSystem.IsWindows()) Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            else Process.Start(OperatingSystem.IsMacOS() ? "open" : "xdg-open", [url]);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Trace.WriteLine("Cannot open " + url + ": " + ex.Message);
        }
    }

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        Styles.Add(new Style(s => s.OfType<Button>().Class("accent"))
        {
            Setters = { new Setter(Button.BackgroundProperty, Palette.Solid(Palette.Blue)), new Setter(Button.ForegroundProperty, Brushes.White) },
        });
        foreach (var cls in new[] { "ghost", "tile" })
            Styles.Add(new Style(s => s.OfType<Button>().Class(cls).Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters = { new Setter(ContentPresenter.BackgroundProperty, Palette.SurfaceHover) },
            });
        Resources["MenuFlyoutPresenterBackground"] = Palette.Menu;
        Resources["MenuFlyoutPresenterBorderBrush"] = Palette.MenuBorder;
        Resources["FlyoutPresenterBackground"] = Palette.Menu;
        Resources["FlyoutBorderThemeBrush"] = Palette.MenuBorder;
        Resources["TextControlForeground"] = Palette.Text;
        FollowTheme();
        Palette.Changed += FollowTheme;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Closing windows never exits; only QuitAsync's Shutdown ends the application.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Launch(desktop);
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Settings, language, the service, the tray icon and — for --window or unless kept in the tray — the status window.</summary>
    internal void Launch(IClassicDesktopStyleApplicationLifetime? desktop)
    {
        _desktop = desktop;
        _config = AppConfig.Load();
        if (_config.UiLanguage is { } language) Loc.Set(language);
        Server = new ServerHost(_config);
        Server.LicenseReported += OnLicense;
        Tray = CreateTray();
        // && binds before ||: the window shows for --window, or when neither start-minimized nor
        // an autostart launch applies.
        Started = StartAsync(ShowWindowOnStart || !_config.StartMinimizedToTray && !LaunchedByAutostart);
    }

    private void FollowTheme() => RequestedThemeVariant = Palette.IsLight ? ThemeVariant.Light : ThemeVariant.Dark;

    private async Task StartAsync(bool showWindow)
    {
        // The splash appears only when the window will show and the service starts on its own.
        var splash = showWindow && _config.AutoStartServer
            ? new Window { SystemDecorations = SystemDecorations.None, Width = 160, Height = 160, CanResize = false, ShowInTaskbar = false,
                Background = Palette.Bg, WindowStartupLocation = WindowStartupLocation.CenterScreen, Content = new ShineIcon(112), Icon = LoadIcon() }
            : null;
        splash?.Show();
        StartOutcome? outcome = null;
        await UpdateStartup.CompleteAsync(new UpdateInstaller(), async () =>
        {
            if (_config.AutoStartServer) outcome = await Server.StartAsync();
            // Success when the service was not meant to start (outcome null), started, or was
            // already running; NoPortAvailable and Failed are not success.
            return outcome is null or StartOutcome.Started or StartOutcome.AlreadyRunning;
        }, _config.AutoStartServer, () => Server.IsRunning || Server.State == ServerState.AlreadyRunning, LaunchedAfterUpdate, PostUpdateTransactionId);
        // Remembers the notice already current at start, so OnLicense does not toast it again.
        _licenseNotice = Server.License?.NoticeKey;
        splash?.Close();
        // A failed start forces the window open, because the error dialog below needs Main as its
        // owner.
        if (showWindow || outcome is StartOutcome.NoPortAvailable or StartOutcome.Failed) ShowMain();
        if (outcome is StartOutcome.NoPortAvailable or StartOutcome.Failed)
            await MessageDialog.ShowAsync(Main!, Loc.T(outcome == StartOutcome.NoPortAvailable ? "svc.noport" : "svc.failed"),
                Server.Error ?? Server.Endpoint, MessageKind.Error);

        var timer = new DispatcherTimer { Interval = UpdatePublisher.CheckInterval };
        timer.Tick += async (_, _) => await AutoCheckUpdatesAsync();
        timer.Start();
        // Checks at once only when there was no earlier check or the last one is at least one
        // interval old.
        if (_config.LastUpdateCheckUtc is not { } last || DateTime.UtcNow - last >= UpdatePublisher.CheckInterval)
            await AutoCheckUpdatesAsync();
    }

    private TrayIcon CreateTray()
    {
        var menu = new NativeMenu();
        NativeMenuItem Item(string key, Action click)
        {
            var item = new NativeMenuItem(Loc.T(key));
            item.Click += (_, _) => click();
            // Menu texts follow later language changes.
            Loc.Changed += () => item.Header = Loc.T(key);
            menu.Add(item);
            return item;
        }
        Item("tray.open", () => ShowMain());
        // Each switch is chained on the previous one, so clicks in quick succession run in order.
        var service = Item("tray.stop", () => _serviceSwitch = SwitchServiceAsync(_serviceSwitch));
        Item("tray.settings", ShowSettings);
        Item("tray.journal", ShowJournal);
        menu.Add(new NativeMenuItemSeparator());
        Item("tray.quit", () => _ = QuitAsync());
        // The label is chosen each time the menu opens, from whether the service runs at that
        // moment.
        menu.Opening += (_, _) => service.Header = Loc.T(Server.IsRunning ? "tray.stop" : "tray.start");

        var tray = new TrayIcon { Icon = LoadIcon(), ToolTipText = "CyroTo Driver", Menu = menu, IsVisible = true };
        tray.Clicked += (_, _) => ShowMain();
        TrayIcon.SetIcons(this, [tray]);
        return tray;
    }

    /// <summary>Start or stop from the tray, after the previous switch has finished: a start must not meet a stop half done.</summary>
    private async Task SwitchServiceAsync(Task previous)
    {
        await previous;
        if (Server.IsRunning) await Server.StopAsync(byUser: true);
        else await Server.StartAsync();
    }

    /// <summary>The status window, created again when it was closed.</summary>
    internal MainWindow ShowMain()
    {
        if (Main is null)
        {
            Main = new MainWindow(_config, Server, ShowSettings,
                ShowJournal,
                () => Show(() => new HelpWindow(Server.Url)),
                ShowLicense,
                () => CheckUpdatesAsync(interactive: true),
                () => Show(() => new AboutWindow()),
                () => Show(() => new DeviceWindow(_config, Server)));
            // Cleared on close so the next ShowMain builds a new window.
            Main.Closed += (_, _) => Main = null;
        }
        Main.Show();
        Main.Activate();
        return Main;
    }

    /// <summary>One window of a kind: an open one is brought forward.</summary>
    internal T Show<T>(Func<T> create) where T : Window
    {
        // Keyed by type: one window per type. Closing it removes the entry, so the next call
        // creates a new one.
        if (_windows.GetValueOrDefault(typeof(T)) is not T window)
        {
            window = create();
            _windows[typeof(T)] = window;
            window.Closed += (_, _) => _windows.Remove(typeof(T));
        }
        window.Show();
        window.Activate();
        return window;
    }

    private void ShowJournal() => Show(() => new JournalWindow(Server.Journal));

    private void ShowLicense() => Show(() => new LicenseWindow(Server));

    /// <summary>
    /// Discovery works with a fresh DeviceManager when the service has none.
    /// </summary>
    private void ShowSettings() => Show(() => new SettingsWindow(_config, ApplySettingsAsync, () => (Server.Devices ?? new DeviceManager()).Discover()));

    /// <summary>Saving the settings restarts the service on them and applies the login autostart.</summary>
    private async Task ApplySettingsAsync(AppConfig config)
    {
        config.Save();
        try { Autostart.Apply(config.AutostartOnLogin); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Trace.WriteLine("Autostart: " + ex.Message); }
        // A stopped service is restarted only when the new settings ask for autostart.
        if (Server.IsRunning || config.AutoStartServer) await Server.RestartAsync();
    }

    private void OnLicense(LicenseState state)
    {
        // Only a change of notice key shows a toast.
        if (state.NoticeKey == _licenseNotice) return;
        _licenseNotice = state.NoticeKey;
        var token = state.StatusToken;
        Toasts.Show(Loc.T("lic.notice"), $"{Loc.TryGet("j.tier." + state.Tier) ?? state.Tier} · {Loc.TryGet("j.lic." + token) ?? token}",
            Loc.TryGet(state.Tier == "start" && token == "active" ? "lic.about.start" : "lic.about." + token) ?? "", Loc.T("lic.open"),
            token is "expired" or "revoked" ? Palette.Red : Palette.Green, "license", ShowLicense);
    }

    private Task AutoCheckUpdatesAsync() => _config.UpdateCheckEnabled ? CheckUpdatesAsync(interactive: false) : Task.CompletedTask;

    /// <summary>
    /// The simulated release when CYROTO_SIMULATE_UPDATE is set, else the signed feed. A found
    /// release is offered (toast when checked in the background, a question from the tile).
    /// </summary>
    internal async Task CheckUpdatesAsync(bool interactive)
    {
        // Background checks say nothing; only an interactive check shows dialogs.
        Task Say(string text, MessageKind kind = MessageKind.Info) =>
            interactive ? MessageDialog.ShowAsync(ShowMain(), Loc.T("update.header"), text, kind) : Task.CompletedTask;
        UpdateCheckResult result;
        try
        {
            result = UpdateSimulation.Result() ?? await UpdateChecker.CheckFeedAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or TaskCanceledException or System.Text.Json.JsonException)
        {
            await Say(Loc.F("update.failed", ex.Message), MessageKind.Warning);
            return;
        }
        // The check time is saved only after a check that returned a result.
        _config.LastUpdateCheckUtc = DateTime.UtcNow;
        _config.Save();
        if (!result.Available) await Say(Loc.T("update.none"));
        else if (result.Blocked) await Say(Loc.F("update.blocked", result.LatestVersion, result.Blocker), MessageKind.Warning);
        else if (interactive) await OfferUpdateAsync(result);
        else Toasts.Show(Loc.T("update.header"), Loc.F("update.available", result.LatestVersion), result.Notes ?? "", Loc.T("update.show"),
            Palette.Green, "refresh", () => _ = OfferUpdateAsync(result));
    }

    /// <summary>Asks, stops the service, installs and restarts the binary with --post-update; a simulated release is never installed.</summary>
    private async Task OfferUpdateAsync(UpdateCheckResult result)
    {
        var owner = ShowMain();
        var title = Loc.F("update.available", result.LatestVersion);
        if (!await MessageDialog.AskAsync(owner, title, Loc.F("update.install", result.LatestVersion)))
            return;
        if (UpdateSimulation.Active)
        {
            await MessageDialog.ShowAsync(owner, title, Loc.T("update.simulated"));
            return;
        }
        InstallTransaction? applied = null;
        try
        {
            var outcome = await new UpdateService(Server.Devices ?? new DeviceManager()).InstallAsync(result.Artifact!, () => Server.StopAsync(),
                transaction => Task.FromResult((applied = transaction) is not null && File.Exists(Environment.ProcessPath)));
            if (outcome == UpdateOutcome.Installed)
            {
                // The new binary gets the transaction id before this process quits.
                Process.Start(Environment.ProcessPath!, ["--post-update", "--update-id", applied!.Id]);
                await QuitAsync();
                return;
            }
            await MessageDialog.ShowAsync(owner, title, Loc.T("update.rolledBack"), MessageKind.Warning);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            await MessageDialog.ShowAsync(owner, title, Loc.F("update.installFailed", ex.Message), MessageKind.Error);
        }
        // After a rollback or failure the service comes back, unless the user had stopped it.
        if (!Server.IsRunning && !Server.StoppedByUser) await Server.StartAsync();
    }

    internal async Task QuitAsync()
    {
        await Server.StopAsync();
        Tray?.Dispose();
        _desktop?.Shutdown();
    }
}
