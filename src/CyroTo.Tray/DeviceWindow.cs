/*
 * A window that walks the user through connecting a programmer device, talking to a local headless
 * service over a DriverClient connection. Picking a type in the combo box marks it pending, starts
 * the service if needed and sends "SET device.id"; a two-second timer then keeps pinging and
 * fetches a description when the ready device or its generation changes. Alongside, a driver panel
 * loads a catalog once per window, lists packages for the selected kind and platform, and lets the
 * user download and then install one. Render and RenderDrivers rebuild all visible text and
 * enabled states from the shared fields after every state change.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CyroTo.Core.Config;
using CyroTo.Core;
using CyroTo.Core.Drivers;
using CyroTo.Tray.Rpc;
using CyroTo.Tray.Ui;

namespace CyroTo.Tray;

/// <summary>
/// Device assistant: lets the user choose a device type, shows connection progress and device
/// details, and helps with acquiring a matching driver.
/// </summary>
public sealed class DeviceWindow : Window
{
    /// <summary>
    /// Used for the host and the fallback port when the service reports port 0.
    /// </summary>
    private readonly AppConfig _config;
    private readonly ServerHost _server;
    /// <summary>
    /// The window's one long-lived connection to the service; it connects lazily in RefreshAsync
    /// and is disposed on close.
    /// </summary>
    private readonly DriverClient _client = new();
    /// <summary>
    /// Cancelled on close, so every in-flight await ends and late callbacks stop touching the
    /// window.
    /// </summary>
    private readonly CancellationTokenSource _closed = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Combo box indices map one to one onto this array, because the items are built from it in the
    /// same order; types with no transport are left out.
    /// </summary>
    private readonly DeviceSupport[] _choices = DeviceManager.SupportedTypes()
        .Where(d => d.Transport != DeviceTransportFamily.Nothing).ToArray();

    private readonly TextBlock _heading = new()
    {
        FontSize = 23, FontWeight = FontWeight.SemiBold,
        Foreground = Palette.Text, TextWrapping = TextWrapping.Wrap
    };
    private readonly TextBlock _status = new()
    {
        FontSize = 13, Foreground = Palette.TextMuted, TextWrapping = TextWrapping.Wrap
    };
    private readonly ComboBox _types = new() { HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 40 };
    private readonly Button _find = new() { HorizontalAlignment = HorizontalAlignment.Left, Padding = new(18, 10) };
    private readonly ProgressBar _progress = new() { IsIndeterminate = true, Height = 4, Margin = new(0, 4, 0, 4) };
    private readonly StackPanel _assistant = new() { Spacing = 16 };
    private readonly StackPanel _details = new() { Spacing = 14 };
    private readonly StackPanel _steps = new() { Spacing = 12 };
    /// <summary>
    /// _ping holds the latest service status; _device holds the latest device description, shown
    /// only while _ping says ready.
    /// </summary>
    private DslReply? _ping, _device;
    private bool _working, _choosing, _attempted, _pendingSelection, _selecting;
    /// <summary>
    /// _describedId and _describedGen record which device and generation _device was fetched for;
    /// -1 forces a new fetch.
    /// </summary>
    private string? _error, _requestedKind, _describedId;
    private long _describedGen = -1;
    private DeviceDriverService? _drivers;
    private Task<DeviceDriverCatalog>? _catalogTask;
    private DeviceDriverCatalog? _catalog;
    /// <summary>
    /// _driverKind is the device kind the driver panel was loaded for; _driverMessage holds a
    /// localization key, not text, so a language change re-translates it.
    /// </summary>
    private string? _driverKind, _driverMessage, _driverError;
    private bool _driverBusy, _catalogLoading;
    private DownloadedDriver? _downloaded;
    private readonly StackPanel _driverPanel = new() { Spacing = 10 };
    private readonly ComboBox _packages = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly TextBlock _driverAdvice = new()
    { TextWrapping = TextWrapping.Wrap, Foreground = Palette.TextMuted };
    private readonly TextBlock _driverStatus = new()
    { TextWrapping = TextWrapping.Wrap, Foreground = Palette.TextMuted };
    private readonly ProgressBar _downloadProgress = new() { Height = 4, Minimum = 0, Maximum = 100 };
    private readonly Button _downloadDriver = new() { Padding = new(16, 9) };
    private readonly Button _installDriver = new() { Padding = new(16, 9) };
    private readonly Button _driverDocs = new() { Padding = new(16, 9) };
    private readonly Button _retryCatalog = new() { Padding = new(16, 9) };

    public DeviceWindow(AppConfig config, ServerHost server, DeviceDriverService? drivers = null)
    {
        _config = config;
        _server = server;
        _drivers = drivers;
        Icon = App.LoadIcon();
        Width = 650;
        Height = 640;
        MinWidth = 520;
        MinHeight = 460;
        Background = Palette.Bg;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        WindowChrome.Follow(this);
        Loc.Follow(this);

        _types.ItemsSource = _choices.Select(d => d.Name).ToArray();
        Loc.Bind(_types, AutomationProperties.NameProperty, "device.choose");
        // _choosing is set while code picks an item itself, so only a user choice triggers a
        // search.
        _types.SelectionChanged += async (_, _) =>
        {
            if (!_choosing && _types.SelectedIndex >= 0) await FindAsync();
        };
        _find.Click += async (_, _) => await FindAsync();
        _assistant.Children.Add(Loc.Text("device.choose"));
        _assistant.Children.Add(_types);
        _assistant.Children.Add(_find);
        _assistant.Children.Add(_progress);
        BuildDriverPanel();
        _assistant.Children.Add(_driverPanel);

        _steps.Children.Add(Paragraph("device.steps"));
        if (OperatingSystem.IsWindows()) _steps.Children.Add(Paragraph("device.windows"));
        var modelDocs = new Button
        {
            Padding = new(16, 9),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Loc.Bind(modelDocs, ContentControl.ContentProperty, "help.docs.title");
        modelDocs.Click += (_, _) => App.OpenUrl(Loc.DocsUrl("cyroto/programmers/models"));
        _steps.Children.Add(modelDocs);
        _assistant.Children.Add(_steps);

        var body = new StackPanel { Margin = new(28), Spacing = 20 };
        body.Children.Add(_heading);
        body.Children.Add(_status);
        body.Children.Add(_details);
        body.Children.Add(_assistant);
        var close = new Button { HorizontalAlignment = HorizontalAlignment.Right, Margin = new(24, 12), Padding = new(18, 9) };
        Loc.Bind(close, ContentControl.ContentProperty, "common.close");
        close.Click += (_, _) => Close();
        var root = new Grid { RowDefinitions = new("*,Auto") };
        root.Children.Add(new ScrollViewer { Content = body });
        Grid.SetRow(close, 1);
        root.Children.Add(close);
        Content = root;
        // Render runs once before the localization subscription so the window opens with text
        // already filled in.
        Render();
        Loc.Changed += Render;
        _timer.Tick += async (_, _) => await RefreshAsync();
        // The first refresh runs before the timer starts, so the first tick cannot overlap it;
        // later overlaps are dropped by the _working guard.
        Opened += async (_, _) =>
        {
            await RefreshAsync();
            _timer.Start();
        };
        // Cancelling the token makes pending awaits throw OperationCanceledException, which each
        // handler swallows once the window is closed.
        Closed += (_, _) =>
        {
            _timer.Stop();
            _closed.Cancel();
            Loc.Changed -= Render;
            _ = _client.DisposeAsync();
        };
    }

    /// <summary>
    /// Text is set once here; Render re-translates the paragraphs kept in _steps on each language
    /// change.
    /// </summary>
    private static TextBlock Paragraph(string key) => new()
    {
        Text = Loc.T(key), FontSize = 13, Foreground = Palette.TextMuted, TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// A visible device choice is explicit consent: start the headless service if it is not
    /// running, send the choice there, then refresh.
    /// </summary>
    private async Task FindAsync()
    {
        if (_types.SelectedIndex < 0) return;
        // The kind is read through the shared index, so _choices and the combo box items must stay
        // in the same order.
        _requestedKind = _choices[_types.SelectedIndex].Kind;
        _ = LoadDriversAsync();
        // The choice stays pending until a refresh actually sends it; if a refresh is already
        // running, this call's refresh returns at once and a later refresh sends it.
        _attempted = _pendingSelection = true;
        Render();
        await RefreshAsync(startService: true);
    }

    private async Task RefreshAsync(bool startService = false)
    {
        // _working blocks re-entry from timer ticks, clicks and selection changes while an earlier
        // refresh is still awaiting.
        if (_working || _closed.IsCancellationRequested) return;
        _working = true;
        Render();
        try
        {
            // A service that another process is already running counts as running, so no new one
            // is started.
            if (!_server.IsRunning && _server.State != ServerState.AlreadyRunning)
            {
                // Timer ticks never start the service; without it the status is cleared and the
                // window shows the not-ready state.
                if (!startService)
                {
                    _ping = null;
                    return;
                }
                await _server.StartAsync();
                if (!_server.IsRunning && _server.State != ServerState.AlreadyRunning)
                    throw new IOException(_server.Error ?? Loc.T("svc.stopped"));
            }
            if (!_client.IsConnected)
                await _client.ConnectAsync(_config.Host,
                    _server.Port == 0 ? _config.Port : _server.Port, _closed.Token);
            _ping = await _client.PingAsync(_closed.Token);
            if (!_ping.Ok) throw _ping.AsError();
            // A selection is sent only while the service is not busy; otherwise it stays pending
            // and the status shows the busy text.
            if (_pendingSelection && _ping.Field("busy") != "1")
            {
                // The kind is captured so a newer choice made during the await is not mistaken for
                // the one just sent.
                var selected = _requestedKind;
                _selecting = true;
                Render();
                DslReply selection;
                try { selection = await _client.SendAsync("SET device.id " + selected!, _closed.Token); }
                finally { _selecting = false; }
                if (!selection.Ok) throw selection.AsError();
                // Only the choice that was actually sent is cleared; a newer choice stays pending
                // for the next refresh.
                if (_requestedKind == selected) _pendingSelection = false;
                _ping = await _client.PingAsync(_closed.Token);
                // Forces a new description fetch, since the selected device may differ from the
                // one described.
                _describedGen = -1;
            }
            if (_ping.Field("state") == "ready" && _ping.Field("device") is { } id)
            {
                // A missing or unreadable generation parses as 0.
                long.TryParse(_ping.Field("gen"), out var currentGen);
                // A new description is fetched when either the device id or its generation
                // changes, e.g. id unchanged but gen 4 to 5.
                if (_describedId != id || _describedGen != currentGen)
                {
                    // On a generation change the old details stay on screen until the new
                    // description arrives; on an id change they are dropped.
                    if (_describedId != id) _device = null;
                    // While busy the fetch is skipped and _describedGen stays unchanged, so a
                    // later tick retries it.
                    if (_ping.Field("busy") != "1")
                    {
                        var description = await _client.DeviceAsync(_closed.Token);
                        if (description.Ok)
                        {
                            _device = description;
                            _describedId = id;
                            _describedGen = currentGen;
                            // When the service already has a device but the user picked nothing,
                            // the combo box is synced to its kind; FindIndex gives -1 when no
                            // choice matches, leaving nothing selected.
                            if (_types.SelectedIndex < 0)
                            {
                                var match = _choices.ToList().FindIndex(
                                    d => d.Kind == description.BodyValue("kind"));
                                _choosing = true;
                                try { _types.SelectedIndex = match; }
                                finally { _choosing = false; }
                            }
                        }
                    }
                }
            }
            else { _device = null; _describedId = null; }
            _error = null;
        }
        catch (OperationCanceledException) when (_closed.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // A BUSY error code shows the localized busy text; any other failure shows the
            // exception message.
            _error = ex is DriverError { Code: "BUSY" } ? Loc.T("port.busy") : ex.Message;
            // A lost connection clears the status so Render falls back to the not-ready view.
            if (!_client.IsConnected) _ping = null;
        }
        finally
        {
            _working = false;
            Render();
            // Reloads the driver panel when the selected kind differs from the loaded one, e.g.
            // after the auto-sync above picked a type.
            if (_types.SelectedIndex >= 0
                && _driverKind != _choices[_types.SelectedIndex].Kind)
                _ = LoadDriversAsync();
        }
    }

    private void Render()
    {
        // Ready means the service reports state "ready" and names a device; the details, heading
        // and title all follow from this.
        bool ready = _ping?.Field("state") == "ready" && _ping.Field("device") is not null;
        Title = Loc.T(ready ? "info.device" : "device.connect");
        _heading.Text = ready ? _device?.BodyValue("model")?.Trim('"') ?? Loc.T("info.device") : Title;
        // Priority: an error, then a pending choice blocked by a busy service, then scanning,
        // connected, waiting after a search, and finally the no-device hint.
        _status.Text = _error ?? (_pendingSelection && _ping?.Field("busy") == "1"
            ? Loc.T("port.busy")
            : _pendingSelection
                ? Loc.T("dev.scanning")
                : ready
                    ? Loc.T("device.connected")
                    : _attempted ? Loc.T("device.wait") : Loc.T("dev.none.detail"));
        // The assistant stays visible while ready if a choice is still pending or a driver job is
        // running.
        _assistant.IsVisible = !ready || _pendingSelection || _driverBusy;
        _details.IsVisible = ready;
        _types.IsEnabled = !_selecting && !_driverBusy;
        _find.IsEnabled = !_selecting && !_driverBusy && _types.SelectedIndex >= 0;
        _find.Content = Loc.T("device.find");
        _progress.IsVisible = !ready && (_working || _attempted);
        _steps.IsVisible = !ready && _attempted;
        _types.PlaceholderText = Loc.T("device.choose");
        if (_steps.Children[0] is TextBlock steps) steps.Text = Loc.T("device.steps");
        // Index 1 holds the Windows paragraph only on Windows; elsewhere it is the documentation
        // button, hence the platform check.
        if (OperatingSystem.IsWindows() && _steps.Children[1] is TextBlock win) win.Text = Loc.T("device.windows");
        RenderDrivers(ready);
        // Details are rebuilt from scratch on each render so stale rows never linger.
        _details.Children.Clear();
        if (!ready) return;
        AddDetail("device.id", _ping.Field("device"));
        string? transport;
        // Maps the reported transport to a display label; unknown values are shown as they stand,
        // and a null value hides the row.
        AddDetail("device.transport",
            (transport = _device?.BodyValue("transport")) == "usb" ? "USB"
            : transport == "serial" ? "USB / COM"
            : transport == "virtual" ? Loc.T("device.virtual")
            : transport);
        AddDetail("settings.speed", _ping.Field("speed") ?? Loc.T("settings.speed.fixed"));
        string? port;
        // A port value such as "xcvr:abc" loses its five-character prefix and shows "abc" through
        // the module format.
        AddDetail("device.port", (port = _ping.Field("port1")) switch
        {
            "empty" => Loc.T("port.empty"),
            "busy" => Loc.T("port.busy"),
            "xcvr:?" => Loc.T("port.module"),
            { } value when value.StartsWith("xcvr:", StringComparison.Ordinal)
                => Loc.F("port.moduleKind", value[5..]),
            _ => port
        });
        AddDetail("device.fw", _device?.BodyValue("fw")?.Trim('"'));
        AddDetail("info.service", _device?.BodyValue("status")?.Trim('"'));
    }

    private void AddDetail(string label, string? value)
    {
        // Blank or missing values add no row, so absent fields simply disappear.
        if (string.IsNullOrWhiteSpace(value)) return;
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(Paragraph(label));
        panel.Children.Add(new SelectableTextBlock
        {
            Text = value, FontSize = 15, Foreground = Palette.Text, TextWrapping = TextWrapping.Wrap
        });
        _details.Children.Add(panel);
    }

    /// <summary>The assistant aids driver acquisition; launching an installer always requires the user.</summary>
    private void BuildDriverPanel()
    {
        _driverPanel.Children.Add(Loc.Text("driver.title"));
        _driverPanel.Children.Add(_driverAdvice);
        _driverPanel.Children.Add(_packages);
        _driverPanel.Children.Add(_downloadProgress);
        _driverPanel.Children.Add(_driverStatus);
        var actions = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var button in new[] { _downloadDriver, _installDriver, _driverDocs, _retryCatalog })
        {
            button.Margin = new(0, 0, 8, 8);
            actions.Children.Add(button);
        }
        _driverPanel.Children.Add(actions);
        // Choosing another package drops the previous download, so Install can only run the
        // package that was downloaded.
        _packages.SelectionChanged += (_, _) =>
        {
            _downloaded = null;
            _driverMessage = _driverError = null;
            Render();
        };
        _downloadDriver.Click += async (_, _) => await DownloadDriverAsync();
        _installDriver.Click += async (_, _) => await InstallDriverAsync();
        _retryCatalog.Click += async (_, _) =>
        {
            // Clearing the shared task makes the forced load fetch the catalog again instead of
            // awaiting the failed one.
            _catalogTask = null;
            await LoadDriversAsync(force: true);
        };
        // Falls back to the general model documentation when the catalog has no profile or URL for
        // the kind.
        _driverDocs.Click += (_, _) => App.OpenUrl(_catalog?.ForDevice(_driverKind ?? "")?.DocumentationUrl
            ?? Loc.DocsUrl("cyroto/programmers/models"));
    }

    private async Task LoadDriversAsync(bool force = false)
    {
        // The kind cannot change during a download or install, since those use the current package
        // list.
        if (_types.SelectedIndex < 0 || _driverBusy || _closed.IsCancellationRequested) return;
        string kind = _choices[_types.SelectedIndex].Kind;
        // Skips reloading when the panel already shows this kind, unless a retry forces it.
        if (!force && _driverKind == kind) return;
        _driverKind = kind;
        _downloaded = null;
        _packages.ItemsSource = null;
        _driverMessage = _driverError = null;
        _catalogLoading = true;
        Render();
        try
        {
            _drivers ??= new DeviceDriverService();
            // The catalog is fetched once and shared by every kind; later calls await the same
            // task.
            _catalogTask ??= _drivers.GetCatalogAsync(_closed.Token);
            var catalog = await _catalogTask;
            // Another call changed the kind during the await; that newer call owns the panel, so
            // this result is dropped.
            if (_driverKind != kind) return;
            _catalog = catalog;
            var packages = catalog.ForDevice(kind, _drivers.Platform);
            _packages.ItemsSource = packages;
            // The first package is selected, or none when the list is empty.
            _packages.SelectedIndex = packages.Count > 0 ? 0 : -1;
        }
        catch (OperationCanceledException) when (_closed.IsCancellationRequested) { }
        catch (Exception ex)
        {
            if (_driverKind == kind) _driverError = Loc.F("driver.failed", ex.Message);
        }
        finally
        {
            // Only the call for the current kind clears the loading flag, so an older call cannot
            // end a newer one's loading state.
            if (_driverKind == kind)
            {
                _catalogLoading = false;
                Render();
            }
        }
    }

    private void RenderDrivers(bool connected)
    {
        _driverPanel.IsVisible = _types.SelectedIndex >= 0;
        var profile = _catalog?.ForDevice(_driverKind ?? "");
        var advice = OperatingSystem.IsWindows()
            ? profile?.WindowsAdvice ?? "unknown" : profile?.OtherAdvice ?? "unknown";
        // Any advice value outside the known set becomes "unknown", so the localization key is
        // always one of the defined ones.
        if (advice is not ("native" or "libusb" or "wch" or "ftdi"
            or "ch347" or "zadig" or "usbxpress" or "unsupported")) advice = "unknown";
        _driverAdvice.Text = Loc.T("driver." + "advice." + advice);
        _driverStatus.Text = _driverError
            ?? (_driverMessage is null
                ? _catalogLoading ? Loc.T("driver.loading")
                : _packages.SelectedItem is DeviceDriverPackage package
                    ? $"{package.Version} · {package.Size / 1048576.0:F1} MB · {_drivers?.Platform.Architecture}"
                    : Loc.T("driver.noPackage")
                : Loc.T(_driverMessage));
        _packages.IsVisible = _packages.SelectedItem is DeviceDriverPackage;
        _packages.IsEnabled = !_driverBusy;
        _downloadDriver.Content = Loc.T("driver.download");
        _installDriver.Content = Loc.T("driver.install");
        _driverDocs.Content = Loc.T("driver.manufacturer");
        _retryCatalog.Content = Loc.T("driver.retry");
        // Retry is offered only when the shared catalog fetch failed.
        _retryCatalog.IsVisible = _catalogTask?.IsFaulted == true;
        _retryCatalog.IsEnabled = !_catalogLoading;
        _downloadDriver.IsVisible = _installDriver.IsVisible = _packages.IsVisible;
        _downloadDriver.IsEnabled = !_driverBusy && !_catalogLoading;
        // Install needs a finished download, no connected device and a service that is not busy.
        _installDriver.IsEnabled = !_driverBusy && _downloaded is not null
            && !connected && _ping?.Field("busy") != "1";
        _downloadProgress.IsVisible = _driverBusy;
    }

    private async Task DownloadDriverAsync()
    {
        if (_driverBusy || _drivers is null
            || _packages.SelectedItem is not DeviceDriverPackage package) return;
        _driverBusy = true;
        _downloaded = null;
        _driverError = null;
        _driverMessage = "driver.downloading";
        _downloadProgress.IsIndeterminate = false;
        _downloadProgress.Value = 0;
        Render();
        try
        {
            _downloaded = await _drivers.DownloadAsync(package,
                new Progress<double>(value =>
                { if (!_closed.IsCancellationRequested) _downloadProgress.Value = value; }),
                _closed.Token);
            _driverMessage = "driver.verified";
        }
        catch (OperationCanceledException) when (_closed.IsCancellationRequested) { }
        catch (Exception ex) { _driverError = Loc.F("driver.failed", ex.Message); }
        finally { _driverBusy = false; Render(); }
    }

    private async Task InstallDriverAsync()
    {
        if (_driverBusy || _downloaded is null || _drivers is null) return;
        _driverBusy = true;
        _driverError = null;
        _driverMessage = "driver.installing";
        _downloadProgress.IsIndeterminate = true;
        Render();
        try
        {
            // A running service that has a device ready or is busy blocks the installer.
            if (_server.IsRunning || _server.State == ServerState.AlreadyRunning)
            {
                // A separate short-lived client checks the service so the window's own connection
                // and refresh cycle are not disturbed.
                var check = new DriverClient();
                try
                {
                    await check.ConnectAsync(_config.Host,
                        _server.Port == 0 ? _config.Port : _server.Port, _closed.Token);
                    var status = await check.PingAsync(_closed.Token);
                    if (!status.Ok) throw status.AsError();
                    if (status.Field("busy") == "1" || status.Field("state") == "ready")
                    {
                        _driverMessage = "driver.inUse";
                        // The finally blocks still run, disposing the check client and resetting
                        // _driverBusy.
                        return;
                    }
                }
                finally { await check.DisposeAsync(); }
            }
            int exit = await _drivers.InstallAsync(_downloaded, _closed.Token);
            // Exit 0 maps to installed, 3010 and 1641 map to the reboot message, and any other
            // code becomes an error showing that code.
            _driverMessage = exit == 0 ? "driver.installed" : exit is 3010 or 1641 ? "driver.reboot" : null;
            if (_driverMessage is null) _driverError = Loc.F("driver.exitCode", exit);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        { _driverMessage = "driver.cancelled"; }
        catch (OperationCanceledException) when (_closed.IsCancellationRequested) { }
        catch (Exception ex) { _driverError = Loc.F("driver.failed", ex.Message); }
        finally { _driverBusy = false; Render(); }
    }
}
