/*
 * Builds the tray app's main window and keeps its status card in step with a local driver server
 * reached through a DriverClient. The window has a header, a two-by-two info card (service,
 * license, HWID, device) and six action tiles. A one-second DispatcherTimer drives TickAsync,
 * which either polls an open link or starts a throttled connect attempt; only the first attempt
 * may start the server. Ping, ident and device replies are stored in private fields, and Render
 * repaints every item from those fields, so each state change is followed by a Render call. Timer
 * ticks and clicks run on the UI thread, and the client's Closed event is posted there.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using CyroTo.Core;
using CyroTo.Core.Config;
using CyroTo.Tray.Rpc;
using CyroTo.Tray.Ui;

namespace CyroTo.Tray;

public sealed class MainWindow : Window {
    private readonly AppConfig _config;
    private readonly ServerHost _server;

    private readonly DriverClient _client = new();
    /// <summary>
    /// Started only after the window has opened and has done its first tick, and stopped in
    /// Closing.
    /// </summary>
    private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromSeconds(1.0) };

    /// <summary>
    /// NoLink means the server is running but the client link failed or dropped; Stopped covers a
    /// server that is not running.
    /// </summary>
    private enum Service { Starting, Connecting, Running, Stopped, NoLink }

    /// <summary>
    /// Starts as Stopped so the Render in the constructor shows a stopped service until the first
    /// tick.
    /// </summary>
    private Service _service = Service.Stopped;
    /// <summary>
    /// Set only by a successful ping; SetService clears it for every state other than Running. It
    /// gates the license and device rendering and the rescan button.
    /// </summary>
    private bool _connected;
    private string? _deviceId;
    private string? _port;
    /// <summary>
    /// Raw space-separated key=value text from the ident reply, parsed on each RenderLicense.
    /// </summary>
    private string? _licenseLine;
    private string? _model;
    /// <summary>
    /// Empty means unknown: Render shows a dash and CopyHwidAsync does nothing.
    /// </summary>
    private string _hwid = "";
    private bool _hwidCopied;
    /// <summary>
    /// Re-entry guard for RescanDeviceAsync; while set, the rescan button is disabled and the
    /// device detail shows the scanning text.
    /// </summary>
    private bool _scanning;
    private readonly Button _rescan;

    private bool _checkingUpdates;

    private readonly TextBlock _subtitle = new() {
        FontSize = 12.5,
        Foreground = Palette.TextMuted,
        TextWrapping = TextWrapping.Wrap,
    };

    private readonly InfoItem _serviceItem = new("service", "info.service");
    private readonly InfoItem _licenseItem = new("license", "info.license");
    private readonly InfoItem _hwidItem = new("hwid", "info.hwid");
    private readonly InfoItem _deviceItem = new("device", "info.device");
    private readonly TextBlock _updatesSub = new();

    /// <summary>
    /// -1 marks the generation as unknown, so the next ping whose gen field parses to a different
    /// value triggers RefreshDescriptorsAsync.
    /// </summary>
    private long _genSeen = -1;
    /// <summary>
    /// Stops overlapping connect attempts, because ConnectAsync awaits across several timer ticks.
    /// </summary>
    private bool _connecting;
    private bool _firstConnect = true;
    /// <summary>
    /// MinValue lets the very first tick connect at once; afterwards ConnectAsync pushes it 3 s
    /// ahead.
    /// </summary>
    private DateTime _nextConnectUtc = DateTime.MinValue;
    /// <summary>
    /// Shown only as the service tooltip while in NoLink.
    /// </summary>
    private string? _lastError;

    public MainWindow(
        AppConfig config,
        ServerHost server,
        Action showSettings,
        Action showJournal,
        Action showHelp,
        Action showLicense,
        Func<Task> checkUpdates,
        Action showAbout,
        Action showDevice) {
        _config = config;
        _server = server;

        Title = "CyroTo Driver";
        Icon = App.LoadIcon();
        Width = 780;
        Height = 740;
        MinWidth = 680;
        MinHeight = 700;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Palette.Bg;
        WindowChrome.Follow(this);
        Loc.Follow(this);

        AddStyles();
        // SetAction puts the button in column 2 of the item's grid. The rescan button is kept so
        // Render can toggle IsEnabled.
        _hwidItem.SetAction(Icons.Create("copy", 16, Palette.TextMuted), "hwid.copy", CopyHwidAsync);
        _rescan = _deviceItem.SetAction(Icons.Create("refresh", 16, Palette.TextMuted), "dev.rescan", RescanDeviceAsync);
        // SetOpen replaces each item's View with a button wrapping its grid, so these calls must
        // come before BuildLayout, which reads View.
        _licenseItem.SetOpen(showLicense, "lic.open");
        _deviceItem.SetOpen(showDevice, "device.open");
        Content = BuildLayout(showSettings, showJournal, showHelp, () => CheckUpdatesAsync(checkUpdates), showAbout);
        // Fills every text before the first tick so the window never shows empty labels.
        Render();

        _poll.Tick += async (_, _) => await TickAsync();
        // Ticks once right away on open so the status does not wait a full second, then starts the
        // periodic timer.
        Opened += async (_, _) => {
            await TickAsync();
            _poll.Start();
        };
        // Re-renders on a language change. The handler is removed in Closing so Render is no
        // longer called for a closed window.
        Loc.Changed += Render;
        Closing += (_, _) => {
            _poll.Stop();
            Loc.Changed -= Render;
            _ = _client.DisposeAsync();
        };

        // Posted to the UI thread before touching fields or controls. Resetting _genSeen makes the
        // next successful poll refetch license and device data. The service falls to NoLink or
        // Stopped depending on whether the server still runs.
        _client.Closed += reason => Dispatcher.UIThread.Post(() => {
            _lastError = reason;
            _genSeen = -1;
            _connected = false;
            _service = _server.IsRunning ? Service.NoLink : Service.Stopped;
            Render();
        });
    }

    private Control BuildLayout(Action showSettings, Action showJournal, Action showHelp, Func<Task> checkUpdates, Action showAbout) {
        // Three rows: header and info card sized to content, and the tile grid taking the
        // remaining height.
        var root = new Grid {
            Margin = new Avalonia.Thickness(28, 24, 28, 24),
            RowDefinitions = new RowDefinitions("Auto,Auto,*"),
        };

        var header = BuildHeader();
        var info = BuildInfoCard();
        Grid.SetRow(info, 1);

        // Two columns by three rows. The index passed to Tile decides each tile's margins, so the
        // order of Add calls fixes both position and spacing.
        var tiles = new UniformGrid {
            Columns = 2,
            Rows = 3,
            Margin = new Avalonia.Thickness(0, 20, 0, 0),
            MinHeight = 312,
        };
        Grid.SetRow(tiles, 2);
        // The browser tile has no subtitle and gets a trailing external-link icon.
        tiles.Children.Add(Tile(0, "browser", Palette.Blue, "tile.browser", null,
            async () => await OpenBrowserAsync(), trailing: "external"));
        tiles.Children.Add(Tile(1, "settings", Palette.Violet, "tile.settings", Loc.Text("tile.settings.sub"), () => {
            showSettings(); return Task.CompletedTask;
        }));
        tiles.Children.Add(Tile(2, "journal", Palette.Amber, "tile.journal", Loc.Text("tile.journal.sub"), () => {
            showJournal(); return Task.CompletedTask;
        }));
        tiles.Children.Add(Tile(3, "help", Palette.Teal, "tile.help", Loc.Text("tile.help.sub"), () => {
            showHelp(); return Task.CompletedTask;
        }));
        // Receives the shared _updatesSub so Render can rewrite this subtitle. checkUpdates here
        // is the CheckUpdatesAsync wrapper built in the constructor.
        tiles.Children.Add(Tile(4, "refresh", Palette.Green, "tile.updates", _updatesSub, checkUpdates));
        tiles.Children.Add(Tile(5, "info", Palette.Gray, "tile.about", Loc.Text("tile.about.sub"), () => {
            showAbout(); return Task.CompletedTask;
        }));

        root.Children.Add(header);
        root.Children.Add(info);
        root.Children.Add(tiles);
        return root;
    }

    private Control BuildHeader() {
        // Loaded from the app's avares asset. A fixed LeftToRight flow keeps the logo from being
        // mirrored in a right-to-left layout.
        var logo = new Image {
            Source = new Bitmap(Avalonia.Platform.AssetLoader.Open(new Uri("avares://cyroto-tray/Assets/cyroto.png"))),
            Width = 60, Height = 60,
            VerticalAlignment = VerticalAlignment.Center,
            FlowDirection = FlowDirection.LeftToRight,
        };
        RenderOptions.SetBitmapInterpolationMode(logo, BitmapInterpolationMode.HighQuality);

        var texts = new StackPanel {
            Margin = new Avalonia.Thickness(16, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 3,
        };
        texts.Children.Add(new TextBlock {
            Text = "CyroTo Driver",
            FontSize = 25,
            FontFamily = Palette.Brand,
            FontWeight = FontWeight.Bold,
            Foreground = Palette.Text,
        });
        texts.Children.Add(_subtitle);

        var theme = new ThemeSwitch { Margin = new Avalonia.Thickness(0, 0, 8, 0) };
        var language = new LanguagePicker(false);

        // Columns are logo, texts (stretching), theme switch and language picker, so the two
        // controls stay at the right edge.
        var row = new Grid {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
        };
        Grid.SetColumn(texts, 1);
        Grid.SetColumn(theme, 2);
        Grid.SetColumn(language, 3);
        row.Children.Add(logo);
        row.Children.Add(texts);
        row.Children.Add(theme);
        row.Children.Add(language);
        return row;
    }

    private Control BuildInfoCard() {
        var grid = new Grid {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
        };
        // Place takes row then column: service top-left, license top-right, HWID bottom-left,
        // device bottom-right.
        Place(grid, _serviceItem.View, 0, 0);
        Place(grid, _licenseItem.View, 0, 1);
        Place(grid, _hwidItem.View, 1, 0);
        Place(grid, _deviceItem.View, 1, 1);

        // One-pixel vertical divider: it sits in column 0, spans both rows and hugs the right
        // edge, which draws a line between the two columns.
        Place(grid, new Border {
            Width = 1, Background = Palette.Divider,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Avalonia.Thickness(0, 12),
        }, 0, 0, 2, 1);

        // Horizontal divider: row 0 spanning both columns, aligned to the bottom, which draws a
        // line between the two rows.
        Place(grid, new Border {
            Height = 1, Background = Palette.Divider,
            VerticalAlignment = VerticalAlignment.Bottom, Margin = new Avalonia.Thickness(12, 0),
        }, 0, 0, 1, 2);

        return new Border {
            Background = Palette.Surface,
            BorderBrush = Palette.Border,
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new CornerRadius(16),
            Padding = new Avalonia.Thickness(6),
            Margin = new Avalonia.Thickness(0, 22, 0, 0),
            Child = grid,
        };
    }

    /// <summary>
    /// Sets all four attached properties, including span 1 by default, so each call fully defines
    /// the cell.
    /// </summary>
    private static void Place(Grid grid, Control c, int row, int col, int rowSpan = 1, int colSpan = 1) {
        Grid.SetRow(c, row);
        Grid.SetColumn(c, col);
        Grid.SetRowSpan(c, rowSpan);
        Grid.SetColumnSpan(c, colSpan);
        grid.Children.Add(c);
    }

    /// <summary>
    /// Builds a tile button with an accent badge, title, optional subtitle and optional trailing
    /// icon. The subtitle TextBlock is restyled in place, so a caller that keeps it (like
    /// _updatesSub) holds the styled control.
    /// </summary>
    private static Button Tile(int index, string icon, Color accent, string titleKey,
        TextBlock? subtitle, Func<Task> onClick, string? trailing = null) {
        var badge = new Border {
            Width = 54, Height = 54, CornerRadius = new CornerRadius(16),
            Background = Palette.Tint(accent, 38),
            Child = Icons.Create(icon, 28, Palette.Solid(accent)),
            VerticalAlignment = VerticalAlignment.Center,
        };

        var title = Loc.Text(titleKey);
        title.FontSize = 16;
        title.FontWeight = FontWeight.SemiBold;
        title.Foreground = Palette.Text;
        title.TextWrapping = TextWrapping.Wrap;

        var texts = new StackPanel {
            Margin = new Avalonia.Thickness(16, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 4,
        };
        texts.Children.Add(title);
        if (subtitle is not null) {
            subtitle.FontSize = 12.5;
            subtitle.Foreground = Palette.TextMuted;
            subtitle.TextWrapping = TextWrapping.Wrap;
            texts.Children.Add(subtitle);
        }

        var content = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        Grid.SetColumn(texts, 1);
        content.Children.Add(badge);
        content.Children.Add(texts);
        if (trailing is not null) {
            var more = Icons.Create(trailing, 16, Palette.TextFaint);
            more.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(more, 2);
            content.Children.Add(more);
        }

        var btn = new Button {
            Content = content,
            MinHeight = 96,
            Padding = new Avalonia.Thickness(18, 14),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = Palette.Surface,
            BorderBrush = Palette.Border,
            BorderThickness = new Avalonia.Thickness(1),
            CornerRadius = new CornerRadius(16),
            Margin = new Avalonia.Thickness((index % 2 == 0) ? 0 : 6, 0, (index % 2 == 0) ? 6 : 0, index < 4 ? 12 : 0),
        };
        btn.Classes.Add("tile");
        // Binds both the accessible name and the tooltip to the same title key.
        Loc.Bind(btn, AutomationProperties.NameProperty, titleKey);
        Loc.Bind(btn, ToolTip.TipProperty, titleKey);
        btn.Click += async (_, _) => await onClick();
        return btn;
    }

    /// <summary>
    /// Restyles the inner ContentPresenter named PART_ContentPresenter of Buttons with class "tile"
    /// for the hover and pressed states. The pressed style is added later, so it wins when both
    /// pseudo-classes apply.
    /// </summary>
    private void AddStyles() {
        static Avalonia.Styling.Style Presenter(string pseudo, Avalonia.Styling.Setter[] setters) {
            var style = new Avalonia.Styling.Style(s => s.OfType<Button>().Class("tile").Class(pseudo)
                .Template().OfType<Avalonia.Controls.Presenters.ContentPresenter>()
                .Name("PART_ContentPresenter"));
            foreach (var setter in setters) {
                style.Setters.Add(setter);
            }
            return style;
        }

        Styles.Add(Presenter(":pointerover", new Avalonia.Styling.Setter[] {
            new(Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, Palette.SurfaceHover),
            new(Avalonia.Controls.Presenters.ContentPresenter.BorderBrushProperty, Palette.BorderStrong),
        }));
        Styles.Add(Presenter(":pressed", new Avalonia.Styling.Setter[] {
            new(Avalonia.Controls.Presenters.ContentPresenter.BackgroundProperty, Palette.SurfacePressed),
            new(Avalonia.Controls.Presenters.ContentPresenter.BorderBrushProperty, Palette.BorderStrong),
        }));
    }

    /// <summary>
    /// Uses the server's port when it is nonzero and falls back to the configured port otherwise.
    /// For example, a server Port of 0 yields _config.Port.
    /// </summary>
    private int ActivePort => _server.Port != 0 ? _server.Port : _config.Port;
    private string Endpoint => $"{_config.Host}:{ActivePort}";

    /// <summary>
    /// With a live link this only polls. Otherwise it connects unless an attempt is already running
    /// or the 3-second throttle has not passed. For example, an attempt started at t=10 s allows
    /// the next one at the first tick at or after 13 s.
    /// </summary>
    private async Task TickAsync() {
        if (_client.IsConnected) {
            await PollAsync();
            return;
        }
        if (_connecting || DateTime.UtcNow < _nextConnectUtc) {
            return;
        }
        await ConnectAsync();
    }

    private async Task ConnectAsync() {
        _connecting = true;
        // Set before the attempt, so both failures and successes delay the next attempt by 3 s
        // from its start.
        _nextConnectUtc = DateTime.UtcNow.AddSeconds(3);
        try {
            // Only the first attempt may launch the server, and not when the user stopped it.
            // Later attempts only connect.
            bool launchUs = _firstConnect;
            _firstConnect = false;
            if (launchUs && !_server.IsRunning && !_server.StoppedByUser) {
                SetService(Service.Starting);
                await _server.StartAsync();
            }
            // A State of AlreadyRunning still counts as something to connect to, even when
            // IsRunning is false.
            if (!_server.IsRunning && _server.State != ServerState.AlreadyRunning) {
                SetService(Service.Stopped);
                return;
            }
            SetService(Service.Connecting);
            await _client.ConnectAsync(_config.Host, ActivePort);
            _lastError = null;
            // Forces the first poll after connecting to fetch license and device data.
            _genSeen = -1;
            await PollAsync();
        } catch (Exception ex) {
            _lastError = ex.Message;
            _connected = false;
            // A failed connect shows NoLink if the server runs and Stopped otherwise; the next
            // tick retries after the throttle.
            SetService(_server.IsRunning ? Service.NoLink : Service.Stopped);
        } finally {
            // Cleared in finally so later ticks can try again after any outcome.
            _connecting = false;
        }
    }

    /// <summary>
    /// A ping that is not Ok returns without changing any state. On success the state is set to
    /// Running directly and Render runs once at the end. Exceptions only record _lastError; a lost
    /// link is reported by the Closed handler or the next connect.
    /// </summary>
    private async Task PollAsync() {
        try {
            var ping = await _client.PingAsync();
            if (!ping.Ok) {
                return;
            }
            _connected = true;
            _service = Service.Running;
            _deviceId = ping.Field("device");
            _port = ping.Field("port1");
            // Descriptors are refetched only when gen changes. For example, seen 5 and ping 5
            // means skip, while ping 6 means refresh. A gen that does not parse never triggers a
            // refresh.
            if (long.TryParse(ping.Field("gen"), out long gen) && gen != _genSeen) {
                _genSeen = gen;
                // Awaited before Render so new license and device data appear in the same repaint.
                await RefreshDescriptorsAsync();
            }
            Render();
        } catch (Exception ex) {
            _lastError = ex.Message;
        }
    }

    /// <summary>
    /// An ident failure or exception resets _genSeen to -1, so the next ping retries. DeviceAsync
    /// runs outside the try, so its exception reaches PollAsync's catch and skips that poll's
    /// Render.
    /// </summary>
    private async Task RefreshDescriptorsAsync() {
        try {
            var ident = await _client.IdentAsync();
            if (ident.Ok) {
                _licenseLine = ident.BodyValue("license");
                _hwid = ident.BodyValue("hwid") ?? "";
            } else {
                _genSeen = -1;
            }
        } catch {
            _genSeen = -1;
        }
        var device = await _client.DeviceAsync();
        // Strips surrounding quotes, so a model of "X1" in quotes becomes X1. A failed reply
        // clears the model.
        _model = device.Ok ? device.BodyValue("model")?.Trim('"') : null;
    }

    /// <summary>
    /// Every state other than Running clears _connected before repainting.
    /// </summary>
    private void SetService(Service s) {
        _service = s;
        if (s != Service.Running) {
            _connected = false;
        }
        Render();
    }

    /// <summary>
    /// Recomputes every visible text from the fields, so it can be called after any change.
    /// </summary>
    private void Render() {
        _subtitle.Text = Loc.F("main.subtitle", AppVersion.Current);
        // Shows, in order of priority: the checking text, the last check time converted to local
        // time, or the plain version subtitle.
        _updatesSub.Text = _checkingUpdates
            ? Loc.T("lic.checking")
            : _config.LastUpdateCheckUtc is { } last
                ? Loc.F("tile.updates.checked", AppVersion.Current, Loc.Date(last.ToLocalTime()))
                : Loc.F("tile.updates.sub", AppVersion.Current);

        var (color, title, detail) = _service switch {
            Service.Starting => (Palette.Amber, Loc.T("svc.starting"), Loc.T("svc.starting.detail")),
            Service.Connecting => (Palette.Amber, Loc.T("svc.connecting"), Endpoint),
            Service.Running => (Palette.Green, Loc.T("svc.running"), Loc.F("svc.connected", Endpoint)),
            Service.NoLink => (Palette.Red, Loc.T("svc.nolink"), Loc.F("svc.reconnecting", Endpoint)),
            _ => (Palette.Gray, Loc.T("svc.stopped"), Loc.T("svc.stopped.detail")),
        };
        _serviceItem.Set(title, Palette.Solid(color), detail);
        // The last error appears as a tooltip only in NoLink; null removes the tooltip.
        _serviceItem.SetTip(_service == Service.NoLink ? _lastError : null);

        // The HWID is shown in the mono font, and its detail reads "copied" for 2 s after a copy.
        _hwidItem.Set(_hwid.Length > 0 ? _hwid : "—", Palette.Text,
            Loc.T(_hwidCopied ? "hwid.copied" : "hwid.detail"), mono: true);

        _rescan.IsEnabled = _connected && !_scanning;

        // While disconnected, placeholders are shown even though older license and device values
        // remain in the fields.
        if (!_connected) {
            _licenseItem.Set("—", Palette.TextMuted, Loc.T("lic.pending"));
            _deviceItem.Set("—", Palette.TextMuted, Loc.T("dev.nodata"));
            return;
        }

        RenderLicense();
        RenderDevice();
        // Overrides the port text that RenderDevice just set.
        if (_scanning) {
            _deviceItem.SetDetail(Loc.T("dev.scanning"));
        }
    }

    private void RenderLicense() {
        if (_licenseLine is null) {
            _licenseItem.Set("—", Palette.TextMuted, Loc.T("lic.nodata"));
            return;
        }
        // Splits on spaces, then at the first '=' only, so values may contain '='. Tokens without
        // '=' are dropped, and for duplicate keys the first value wins. For example, "tier=pro
        // state=grace tier=x" gives tier=pro and state=grace.
        var f = _licenseLine.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Split('=', 2))
            .Where(p => p.Length == 2)
            .GroupBy(p => p[0])
            .ToDictionary(g => g.Key, g => g.First()[1]);
        // Missing keys default to tier "start", state "active" and until "-".
        string tier = f.GetValueOrDefault("tier", "start");
        string state = f.GetValueOrDefault("state", "active");
        string until = f.GetValueOrDefault("until", "-");
        // Unknown states fall through to green, the same as active.
        Color color = state switch {
            "expired" or "revoked" => Palette.Red,
            "grace" or "suspended" => Palette.Amber,
            _ => Palette.Green,
        };
        bool expired = state is "expired" or "revoked";
        DateTime when = default;
        // The date is accepted only in exact yyyy-MM-dd form under the invariant culture; "-" or
        // any other format counts as not parsed.
        bool parsed = until != "-"
            && DateTime.TryParseExact(until, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out when);
        string detail;
        // Revoked always shows the start-tier text, as does expired without a date. Any other
        // state without a date reads perpetual. A date shows "expired on" when expired, days left
        // when zero or more remain, and the plain date when it has passed but the state is not
        // expired.
        if (state == "revoked" || (expired && !parsed)) {
            detail = Loc.T("lic.startInEffect");
        } else if (!parsed) {
            detail = Loc.T("lic.perpetual");
        } else {
            string date = Loc.Date(when);
            // Counts whole calendar days, so today's date gives 0 and tomorrow gives 1.
            int left = (when.Date - DateTime.Today).Days;
            detail = expired ? Loc.F("lic.expiredOn", date)
                : left >= 0 ? Loc.F("lic.untilLeft", date, Loc.Plural("lic.left", left))
                : Loc.F("lic.until", date);
        }
        if (f.GetValueOrDefault("kind") == "account") {
            detail += " · " + Loc.T("lic.account");
        }
        // Falls back to the raw tier and state strings when no localized name exists.
        string tierName = Loc.TryGet($"j.tier.{tier}") ?? tier;
        string stateName = Loc.TryGet($"j.lic.{state}") ?? state;
        _licenseItem.Set($"{tierName} · {stateName}", Palette.Solid(color), detail);
    }

    private void RenderDevice() {
        // Without a device id the item shows "no device", whatever model is stored.
        if (_deviceId is null) {
            _deviceItem.Set(Loc.T("dev.none"), Palette.TextMuted, Loc.T("dev.none.detail"));
            return;
        }
        // Prefers the model name and uses the id when the model is blank.
        string device = string.IsNullOrWhiteSpace(_model) ? _deviceId! : _model!;
        // "xcvr:?" maps to the generic module text. Any other "xcvr:" value passes the part after
        // the 5-character prefix, so "xcvr:sfp" yields "sfp". Unknown values are shown as they
        // are.
        string port = _port switch {
            null or "empty" => Loc.T("port.empty"),
            "busy" => Loc.T("port.busy"),
            "xcvr:?" => Loc.T("port.module"),
            _ when _port!.StartsWith("xcvr:", StringComparison.Ordinal) => Loc.F("port.moduleKind", _port[5..]),
            _ => _port!,
        };
        _deviceItem.Set(device, Palette.Text, port);
    }

    /// <summary>
    /// Guarded against re-entry. The flag drives the "checking" subtitle and is cleared in finally
    /// even when the check throws; the exception still reaches the tile's click handler.
    /// </summary>
    private async Task CheckUpdatesAsync(Func<Task> check) {
        if (_checkingUpdates) {
            return;
        }
        _checkingUpdates = true;
        Render();
        try {
            await check();
        } finally {
            _checkingUpdates = false;
            Render();
        }
    }

    /// <summary>
    /// Starts the server if needed, then opens its URL whether or not the start succeeded.
    /// </summary>
    private async Task OpenBrowserAsync() {
        if (!_server.IsRunning) {
            await _server.StartAsync();
        }
        App.OpenUrl(_server.Url);
    }

    /// <summary>
    /// After a rescan, _genSeen is reset and an immediate poll runs, so the new device model is
    /// fetched right away. Errors are only recorded and show as a tooltip only in NoLink.
    /// </summary>
    private async Task RescanDeviceAsync() {
        if (_scanning) {
            return;
        }
        _scanning = true;
        Render();
        try {
            await _server.RescanDeviceAsync();
            _genSeen = -1;
            if (_client.IsConnected) {
                await PollAsync();
            }
        } catch (Exception ex) {
            _lastError = ex.Message;
        } finally {
            _scanning = false;
            Render();
        }
    }

    private async Task CopyHwidAsync() {
        // Does nothing when the HWID is unknown or the window has no clipboard.
        if (_hwid.Length == 0 || Clipboard is not { } clipboard) {
            return;
        }
        await clipboard.SetTextAsync(_hwid);
        _hwidCopied = true;
        Render();
        // Reverts the "copied" detail after 2 s. Each copy schedules its own reset, so the
        // earliest pending reset clears the flag.
        DispatcherTimer.RunOnce(() => {
            _hwidCopied = false;
            Render();
        }, TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// One card cell: an icon badge beside label, value and detail lines. View is what the layout
    /// holds, and SetOpen swaps it for a clickable button.
    /// </summary>
    private sealed class InfoItem {
        private readonly TextBlock _value = new() {
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        private readonly TextBlock _detail = new() {
            FontSize = 12,
            Foreground = Palette.TextMuted,
            TextWrapping = TextWrapping.Wrap,
        };
        /// <summary>
        /// Columns hold the badge, the texts, an optional action button (column 2) and, after
        /// SetOpen, a chevron (column 3).
        /// </summary>
        private readonly Grid _grid = new() {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
        };

        public Control View { get; private set; }

        public InfoItem(string icon, string labelKey) {
            var badge = new Border {
                Width = 38, Height = 38, CornerRadius = new CornerRadius(12),
                Background = Palette.Tint(Palette.Gray, 31),
                Child = Icons.Create(icon, 20, Palette.TextMuted),
                VerticalAlignment = VerticalAlignment.Top,
            };
            var label = Loc.Text(labelKey);
            label.FontSize = 11.5;
            label.Foreground = Palette.TextFaint;
            var texts = new StackPanel {
                Margin = new Avalonia.Thickness(12, 0, 4, 0),
                Spacing = 2,
            };
            texts.Children.Add(label);
            texts.Children.Add(_value);
            texts.Children.Add(_detail);
            Grid.SetColumn(texts, 1);
            _grid.Children.Add(badge);
            _grid.Children.Add(texts);
            View = new Border {
                Padding = new Avalonia.Thickness(14),
                Child = _grid,
            };
        }

        public void Set(string value, IBrush color, string detail, bool mono = false) {
            _value.Text = value;
            _value.Foreground = color;
            // Resets to the default font when mono is false, so a reused item does not keep the
            // mono font.
            _value.FontFamily = mono ? Palette.Mono : FontFamily.Default;
            _detail.Text = detail;
        }

        public void SetDetail(string detail) {
            _detail.Text = detail;
        }

        public void SetTip(string? tip) {
            // A blank or null tip removes the tooltip instead of showing an empty one.
            ToolTip.SetTip(View, string.IsNullOrWhiteSpace(tip) ? null : tip);
        }

        public void SetOpen(Action open, string tipKey) {
            _grid.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto");
            var chevron = Icons.Create("forward", 16, Palette.TextFaint);
            // Removes any local FlowDirection so the chevron takes the window's inherited
            // direction.
            chevron.ClearValue(FlowDirectionProperty);
            chevron.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(chevron, 3);
            _grid.Children.Add(chevron);
            ((Border)View).Child = null;
            var btn = new Button {
                Content = _grid,
                Padding = new Avalonia.Thickness(12),
                Margin = new Avalonia.Thickness(2),
                Background = Avalonia.Media.Brushes.Transparent,
                BorderThickness = new Avalonia.Thickness(0),
                CornerRadius = new CornerRadius(12),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Top,
            };
            btn.Classes.Add("ghost");
            Loc.Bind(btn, AutomationProperties.NameProperty, tipKey);
            Loc.Bind(btn, ToolTip.TipProperty, tipKey);
            btn.Click += (_, _) => open();
            View = btn;
        }

        /// <summary>
        /// Adds a small icon button in column 2 and returns it so the caller can enable or disable
        /// it.
        /// </summary>
        public Button SetAction(Control icon, string tipKey, Func<Task> action) {
            var btn = new Button {
                Content = icon,
                Padding = new Avalonia.Thickness(7),
                Background = Avalonia.Media.Brushes.Transparent,
                BorderThickness = new Avalonia.Thickness(0),
                CornerRadius = new CornerRadius(9),
                VerticalAlignment = VerticalAlignment.Top,
            };
            btn.Classes.Add("ghost");
            Loc.Bind(btn, AutomationProperties.NameProperty, tipKey);
            Loc.Bind(btn, ToolTip.TipProperty, tipKey);
            btn.Click += async (_, e) => {
                // Marks the click handled so it does not bubble to an enclosing open button added
                // by SetOpen.
                e.Handled = true;
                await action();
            };
            Grid.SetColumn(btn, 2);
            _grid.Children.Add(btn);
            return btn;
        }
    }
}
