/*
 * Builds a settings dialog in code and lets the user edit an existing AppConfig, committing the
 * edits only when they save. The constructor creates the controls and fills them from the config.
 * It then builds the layout and runs Localize once for the first render, and only after that does
 * it attach the change handlers. Opening the window starts device discovery in the background, and
 * when it finishes the device list and the speed ladder are rebuilt from the programmers it found.
 * Speed choices are kept in a private scratch AppConfig until SaveAsync copies them and every
 * other control value into the caller's config, awaits the apply callback and closes. A language
 * change rebuilds the text that is not bound, until the window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using CyroTo.Core.Config;
using CyroTo.Core.Devices;
using CyroTo.Core.Hal;
using CyroTo.Server;
using CyroTo.Tray.Ui;

namespace CyroTo.Tray;

/// <summary>
/// The Settings window. It edits the configuration and hands the result back to the caller.
/// </summary>
public sealed class SettingsWindow : Window
{
    /// <summary>
    /// SaveAsync writes straight into this instance rather than a copy. Until the device list is
    /// first filled, its DefaultDeviceId also stands in for the current selection.
    /// </summary>
    private readonly AppConfig _config;
    /// <summary>
    /// Awaited by SaveAsync after every field has been written, and before the window closes.
    /// </summary>
    private readonly Func<AppConfig, Task> _onApply;
    /// <summary>
    /// Called on a thread-pool thread by DiscoverAsync. If it throws, the result is treated as no
    /// devices found.
    /// </summary>
    private readonly Func<IReadOnlyList<ProgrammerInfo>> _discover;

    private readonly TextBox _host;
    private readonly NumericUpDown _port;
    private readonly TextBlock _urlHint;
    private readonly TextBlock _hostError;
    private readonly ToggleSwitch _autoStartServer;
    private readonly ToggleSwitch _autostartOnLogin;
    private readonly ToggleSwitch _startMinimized;
    private readonly ComboBox _device;
    private readonly ComboBox _speed;
    private readonly TextBlock _speedHint;
    private readonly ToggleSwitch _portDetect;
    private readonly NumericUpDown _detectSeconds;
    private readonly ToggleSwitch _updateCheck;
    private readonly ToggleSwitch _sendMetrics;
    private readonly Button _save;

    /// <summary>
    /// Empty until the first SetDevices. SetDevices and SelectedSpeedKind both take an empty list
    /// as the sign to read the device from _config instead of the ComboBox.
    /// </summary>
    private List<DeviceChoice> _devices = new();
    /// <summary>
    /// Holds the programmers that discovery returned. It stays empty until DiscoverAsync completes,
    /// and also when discovery throws.
    /// </summary>
    private IReadOnlyList<ProgrammerInfo> _found = Array.Empty<ProgrammerInfo>();
    /// <summary>
    /// Chooses the label for a stored device that is not in the list: "searching" while this is
    /// true, "notFound" once discovery has finished.
    /// </summary>
    private bool _searching = true;
    /// <summary>
    /// Once set, it keeps Save disabled through Validate and stops Localize from replacing the
    /// "saving" caption.
    /// </summary>
    private bool _saving;

    // Both speed settings live in one store so that switching the device will not lose the speed
    // already chosen for the other family.
    private readonly AppConfig _speeds = new();
    /// <summary>
    /// The family of the ladder shown now. StoreSpeed uses it to turn a selected index back into a
    /// stored value.
    /// </summary>
    private BusSpeedKind _speedKind;

    public SettingsWindow(AppConfig config, Func<AppConfig, Task> onApply,
        Func<IReadOnlyList<ProgrammerInfo>> discover)
    {
        _config = config;
        _onApply = onApply;
        _discover = discover;

        _host = new TextBox { Watermark = "localhost" };
        // The range matches the 1–65535 check in Validate.
        _port = new NumericUpDown
        {
            Minimum = 1, Maximum = 65535, Increment = 1, FormatString = "0", Width = 150
        };

        _urlHint = new TextBlock
        {
            FontSize = 12.5, Foreground = Palette.TextMuted, TextWrapping = TextWrapping.Wrap
        };
        _hostError = new TextBlock
        {
            FontSize = 12.5, Foreground = Palette.Solid(Palette.Red), TextWrapping = TextWrapping.Wrap,
            IsVisible = false
        };

        _autoStartServer = Switch();
        _autostartOnLogin = Switch();
        _startMinimized = Switch();

        _device = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        _speed = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        _speedHint = new TextBlock
        {
            FontSize = 12, Foreground = Palette.TextFaint, TextWrapping = TextWrapping.Wrap
        };
        _portDetect = Switch();
        // The range matches the clamp applied in Load.
        _detectSeconds = new NumericUpDown
        {
            Minimum = 1, Maximum = 30, Increment = 1, FormatString = "0", Width = 150
        };

        _updateCheck = Switch();
        _sendMetrics = Switch();

        // As the default button, it is triggered by Enter and so also goes through SaveAsync's
        // validation.
        _save = new Button { IsDefault = true };

        Loc.Bind(this, TitleProperty, "settings.title");
        Icon = App.LoadIcon();
        Width = 680;
        Height = 780;
        MinWidth = 560;
        MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Palette.Bg;
        WindowChrome.Follow(this);
        Loc.Follow(this);

        // Load runs before any handler is attached, so filling the controls neither validates nor
        // stores a speed.
        Load(config);
        Content = BuildLayout();
        // The first Localize builds the device list while _searching is still true and renders the
        // speed ladder for the configured device.
        Localize();

        _host.TextChanged += (_, _) => Validate();
        _port.ValueChanged += (_, _) => Validate();
        // Keeps the period box enabled only while detection is switched on, matching what Load
        // sets at startup.
        _portDetect.IsCheckedChanged += (_, _) => _detectSeconds.IsEnabled = _portDetect.IsChecked == true;
        // Changing the device swaps the ladder; the store keeps each family's last choice.
        _device.SelectionChanged += (_, _) => RenderSpeed();
        _speed.SelectionChanged += (_, _) => StoreSpeed();
        _save.Click += async (_, _) => await SaveAsync();

        // Probing can be slow, so the dialog opens on what is known and the menu catches up.
        Opened += async (_, _) => await DiscoverAsync();
        Loc.Changed += Localize;
        // Unhooking here means a closed window no longer rebuilds its text on later language
        // changes.
        Closed += (_, _) =>
        {
            Loc.Changed -= Localize;
        };
    }

    private void Load(AppConfig c)
    {
        _host.Text = c.Host;
        _port.Value = c.Port;
        _autoStartServer.IsChecked = c.AutoStartServer;
        _autostartOnLogin.IsChecked = c.AutostartOnLogin;
        _startMinimized.IsChecked = c.StartMinimizedToTray;

        _portDetect.IsChecked = c.PortDetect;
        // Brings out-of-range stored values into the box's range. For example, 0 becomes 1 and 45
        // becomes 30.
        _detectSeconds.Value = Math.Clamp(c.PortDetectSeconds, 1, 30);
        _detectSeconds.IsEnabled = c.PortDetect;

        _updateCheck.IsChecked = c.UpdateCheckEnabled;
        _sendMetrics.IsChecked = c.SendMetrics;

        // Speeds are copied into the scratch store, so the caller's config is only changed if Save
        // is pressed.
        _speeds.I2cSpeed = c.I2cSpeed;
        _speeds.WhistleSpeedKhz = c.WhistleSpeedKhz;
    }

    /// <summary>
    /// A null Id stands for autodetect. ToString returns Label because the ComboBox shows items
    /// through it.
    /// </summary>
    private sealed record DeviceChoice(string? Id, string Label)
    {
        public override string ToString() => Label;
    }

    // --- The programmer's step rate ----------------------------------------------------------------
    //
    // Both families take a step rate. The bridges take a fixed ladder of bus speeds; the Whistle
    // takes a rate in kHz. The two settings are stored apart (AppConfig.I2cSpeed,
    // AppConfig.WhistleSpeedKhz) and the selection follows from the device, so switching has to load
    // the right one.

    private static readonly Dictionary<string, string> BridgeLabelKeys = new()
    {
        ["20k"] = "settings.speed.20",
        ["100k"] = "settings.speed.100",
        ["400k"] = "settings.speed.400",
        ["750k"] = "settings.speed.750",
    };

    /// <summary>
    /// Which kind of emitter the selected device is. For autodetect this is the device it would pick,
    /// so the ladder shown tracks what is actually plugged in.
    /// </summary>
    private (BusSpeedKind Kind, bool Resolved) SelectedSpeedKind()
    {
        // When the list is filled, the selection's Id is used, and autodetect gives null. Before
        // the first fill, the configured default is used. A null here means the device has to be
        // guessed from what was found.
        var selectedId = (_device.SelectedItem as DeviceChoice)?.Id ?? (_devices.Count == 0 ? _config.DefaultDeviceId : null);
        if (selectedId is not null)
            return (BusSpeed.KindOf(selectedId), true);

        // This guesses the autodetect target in a fixed order: a FibreUsb device that is not a
        // Whistle, then a LinuxI2c device, then any FibreUsb device. For example, if a Whistle on
        // FibreUsb and a LinuxI2c bridge were both found, the LinuxI2c one is picked. If nothing
        // was found, the kind is Unknown and unresolved.
        var auto = _found.FirstOrDefault(d => d.Transport == TransportKind.FibreUsb && BusSpeed.KindOf(d.Id) != BusSpeedKind.Whistle)
            ?? _found.FirstOrDefault(d => d.Transport == TransportKind.LinuxI2c)
            ?? _found.FirstOrDefault(d => d.Transport == TransportKind.FibreUsb);
        return auto is not null ? (BusSpeed.KindOf(auto.Id), true) : (BusSpeedKind.Unknown, false);
    }

    /// <summary>
    /// Whistle values are shown as a kHz figure. Any other value is looked up in BridgeLabelKeys,
    /// so it has to be one of its four keys.
    /// </summary>
    private string SpeedLabel(string value) =>
        _speedKind switch
        {
            BusSpeedKind.Whistle => Loc.F("settings.khz", BusSpeed.Khz(value)),
            _ => Loc.T(BridgeLabelKeys[value]),
        };

    /// <summary>
    /// Shows the option list for the selected device, keeps the speed the other family stored, and
    /// says where that speed came from.
    /// </summary>
    private void RenderSpeed()
    {
        var (kind, resolved) = SelectedSpeedKind();
        _speedKind = kind;
        _speedResolved = resolved;

        var labels = BusSpeed.Labels(kind);
        // Replacing ItemsSource and SelectedIndex raises SelectionChanged. This flag makes
        // StoreSpeed ignore those events, and the finally block clears it even if rendering
        // throws.
        _speedRendering = true;
        try
        {
            // A family with no ladder gets one disabled placeholder. It reads "fixed" when a
            // device was resolved and "auto" when nothing could be determined.
            if (labels.Count == 0)
            {
                _speed.ItemsSource = new[] { Loc.T(resolved ? "settings.speed.fixed" : "settings.speed.auto") };
                _speed.SelectedIndex = 0;
                _speed.IsEnabled = false;
            }
            else
            {
                _speed.ItemsSource = labels.Select(SpeedLabel).ToArray();
                var stored = BusSpeed.Current(kind, _speeds);
                // This selects the stored value, or the first rung if nothing is stored. A stored
                // value that is not on the ladder gives IndexOf −1, which Math.Max turns into 0.
                _speed.SelectedIndex = Math.Max(0, labels.ToList().IndexOf(stored ?? labels[0]));
                _speed.IsEnabled = true;
            }
        }
        finally
        {
            _speedRendering = false;
        }

        _speedHint.Text = Loc.T(kind switch
        {
            BusSpeedKind.Bridge => "settings.speed.hint",
            BusSpeedKind.Whistle => "settings.speed.hint.whistle",
            _ => resolved ? "settings.speed.hint.fixed" : "settings.speed.hint.auto",
        });
    }

    private bool _speedRendering;
    private bool _speedResolved;

    /// <summary>Keeps the chosen speed in the store for whichever device it belongs to.</summary>
    private void StoreSpeed()
    {
        // Skips events caused by rendering, selections while no family is known, and a cleared
        // selection.
        if (_speedRendering || _speedKind == BusSpeedKind.Unknown || _speed.SelectedIndex < 0)
            return;

        var labels = BusSpeed.Labels(_speedKind);
        // The bounds check covers the single placeholder entry shown when a known family has an
        // empty ladder. In that case index 0 is beyond a zero-length label list, so nothing is
        // stored.
        if (_speed.SelectedIndex < labels.Count)
            BusSpeed.TryStore(_speedKind, labels[_speed.SelectedIndex], _speeds);
    }

    // --- The dialog in another language ---------------------------------------------------------------
    //
    // Text that has to be rebuilt rather than tracked — the device list, which starts out saying it is
    // still searching — is remade here.

    private void Localize()
    {
        // Devices are rebuilt before the speed, because the ladder depends on the selected device.
        // Validate is run again to retranslate the host error and URL hint.
        SetDevices();
        RenderSpeed();
        // During a save the button keeps its "saving" caption.
        if (!_saving)
            _save.Content = Loc.T("common.save");
        Validate();
    }

    // --- Devices ---------------------------------------------------------------------------------

    /// <summary>
    /// Fills the list, keeping a stored choice that is not connected right now.
    /// </summary>
    private void SetDevices()
    {
        // Before the first fill, this takes the configured default. After that it takes the
        // current selection, so rebuilding the list does not lose the user's choice.
        var selected = _devices.Count == 0 ? _config.DefaultDeviceId : (_device.SelectedItem as DeviceChoice)?.Id;

        var list = new List<DeviceChoice> { new(null, Loc.T("settings.device.auto")) };
        // A device with the Id "cyroto-one" is listed first. OrderBy is stable, so the others keep
        // their discovery order.
        list.AddRange(_found.OrderBy(d => d.Id == "cyroto-one" ? 0 : 1)
            .Select(d => new DeviceChoice(d.Id, d.Model)));
        // A chosen device that is not connected is appended with a status label. It stays
        // selectable, and saving keeps its Id instead of falling back to autodetect.
        if (!string.IsNullOrWhiteSpace(selected) && list.All(d => d.Id != selected))
            list.Add(new DeviceChoice(selected,
                Loc.F(_searching ? "settings.device.searching" : "settings.device.notFound", selected)));

        _devices = list;
        _device.ItemsSource = list;
        // If the previous choice is gone, selection falls back to the autodetect entry.
        _device.SelectedItem = list.FirstOrDefault(d => d.Id == selected) ?? list[0];
    }

    private async Task DiscoverAsync()
    {
        // The provider runs off the UI thread, so slow probing does not freeze the dialog. Any
        // exception counts as no devices found.
        try { _found = await Task.Run(_discover); }
        catch { _found = Array.Empty<ProgrammerInfo>(); }
        _searching = false;
        SetDevices();
        // Called explicitly because with autodetect selected the guessed family depends on _found
        // even when the selection itself is unchanged.
        RenderSpeed();
    }

    private bool Validate()
    {
        var host = (_host.Text ?? "").Trim();
        // The host must be non-empty and recognised by Uri.CheckHostName as a DNS name or an IPv4
        // or IPv6 address. Surrounding spaces are trimmed first.
        var hostOk = host.Length > 0 && Uri.CheckHostName(host) != UriHostNameType.Unknown;
        _hostError.IsVisible = !hostOk;
        _hostError.Text = Loc.T("settings.hostError");

        // An empty box gives null, which becomes 0 and fails the range check.
        int port = (int)(_port.Value ?? 0);
        var portOk = port is >= 1 and <= 65535;

        if (hostOk && portOk)
        {
            // Lists up to three alternative ports from ServerPorts.Ladder, leaving out the chosen
            // port itself.
            var fallbacks = ServerPorts.Ladder(port).Where(p => p != port).Take(3);
            _urlHint.Text = Loc.F("settings.urlHint", $"http://{host}:{port}/", string.Join(", ", fallbacks));
        }
        _urlHint.IsVisible = hostOk && portOk;

        // Save stays enabled only while both fields are valid and no save is in progress.
        _save.IsEnabled = hostOk && portOk && !_saving;
        return hostOk && portOk;
    }

    private async Task SaveAsync()
    {
        // Validation runs again here because Enter triggers the default button without a prior
        // edit.
        if (!Validate()) return;

        var c = _config;
        c.Host = (_host.Text ?? "").Trim();
        // Falls back to the old port if the box is empty, though Validate has already rejected
        // that case.
        c.Port = (int?)_port.Value ?? c.Port;
        // An undetermined switch state saves as true for most settings. AutostartOnLogin and
        // PortDetect compare with true, so they save as false.
        c.AutoStartServer = _autoStartServer.IsChecked ?? true;
        c.AutostartOnLogin = _autostartOnLogin.IsChecked == true;
        c.StartMinimizedToTray = _startMinimized.IsChecked ?? true;
        c.DefaultDeviceId = (_device.SelectedItem as DeviceChoice)?.Id;
        c.I2cSpeed = _speeds.I2cSpeed;
        c.WhistleSpeedKhz = _speeds.WhistleSpeedKhz;
        c.PortDetect = _portDetect.IsChecked == true;
        // An empty period box saves as 10 seconds.
        c.PortDetectSeconds = (int)(_detectSeconds.Value ?? 10);
        c.UpdateCheckEnabled = _updateCheck.IsChecked ?? true;
        c.SendMetrics = _sendMetrics.IsChecked ?? true;
        // The UI language is saved from the picker's current state, since the picker applies a
        // change at once rather than through this form.
        c.UiLanguage = Loc.Current.Code;

        // The window closes after applying, so the button's normal caption and enabled state are
        // not restored.
        _saving = true;
        _save.IsEnabled = false;
        _save.Content = Loc.T("common.saving");

        await _onApply(c);
        Close();
    }

    // --- Layout ----------------------------------------------------------------------------------

    private Control BuildLayout()
    {
        var column = new StackPanel { Spacing = 14, Margin = new Thickness(28, 0, 28, 20) };

        // Theme and language.
        var look = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        // The picker fills the second column and the theme switch takes only its natural width.
        var language = new LanguagePicker(stretch: true);
        language.SetValue(Grid.ColumnProperty, 1);
        look.Children.Add(new ThemeSwitch { Margin = new Thickness(0, 0, 10, 0) });
        look.Children.Add(language);
        column.Children.Add(Card("browser", Palette.Teal, "settings.look", look,
            Hint("settings.look.hint")));

        var host = Field("settings.host", _host);
        var port = Field("settings.port", _port);
        // The host box takes the remaining width, with a 16-pixel gap before the port box at its
        // natural width.
        var hostRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,16,Auto") };
        port.SetValue(Grid.ColumnProperty, 2);
        hostRow.Children.Add(host);
        hostRow.Children.Add(port);
        column.Children.Add(Card("service", Palette.Green, "settings.server",
            hostRow, _hostError, _urlHint));

        column.Children.Add(Card("power", Palette.Blue, "settings.launch",
            Toggle(_autoStartServer, "settings.autoServer", "settings.autoServer.desc"),
            Divider(),
            Toggle(_autostartOnLogin, "settings.autostart", OperatingSystem.IsWindows() ? "settings.autostart.win"
                : OperatingSystem.IsMacOS() ? "settings.autostart.mac" : "settings.autostart.linux"),
            Divider(),
            Toggle(_startMinimized, "settings.minimized", "settings.minimized.desc")));

        var detectLabel = Loc.Text("settings.detect.period");
        detectLabel.Foreground = Palette.TextMuted;
        detectLabel.FontSize = 13;
        detectLabel.VerticalAlignment = VerticalAlignment.Center;
        var periodRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        periodRow.Children.Add(detectLabel);
        periodRow.Children.Add(_detectSeconds);
        // The period box gets its accessible name here because its visible label is a separate
        // TextBlock, not one added by Field.
        Loc.Bind(_detectSeconds, AutomationProperties.NameProperty, "settings.detect.period");

        column.Children.Add(Card("device", Palette.Violet, "settings.programmer",
            Field("settings.device", _device, "settings.device.hint"),
            SpeedField(),
            Divider(),
            Toggle(_portDetect, "settings.detect", "settings.detect.desc"),
            periodRow));

        column.Children.Add(Card("license", Palette.Amber, "settings.updates",
            Toggle(_updateCheck, "settings.updateCheck", "settings.updateCheck.desc"),
            Divider(),
            Toggle(_sendMetrics, "settings.metrics", "settings.metrics.desc")));

        // Only the middle row scrolls, so the header and the Save/Cancel footer stay in view.
        var scroll = new ScrollViewer { Content = column };

        var body = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
        var header = Header();
        var footer = Footer();
        scroll.SetValue(Grid.RowProperty, 1);
        footer.SetValue(Grid.RowProperty, 2);
        body.Children.Add(header);
        body.Children.Add(scroll);
        body.Children.Add(footer);
        return body;
    }

    private static Control Header()
    {
        var icon = new Border
        {
            Width = 48, Height = 48, CornerRadius = new CornerRadius(15),
            Background = Palette.Tint(Palette.Violet, 38),
            Child = Icons.Create("settings", 26, Palette.Solid(Palette.Violet)),
        };
        var title = Loc.Text("tile.settings");
        title.FontSize = 22;
        title.FontWeight = FontWeight.SemiBold;
        title.Foreground = Palette.Text;
        title.VerticalAlignment = VerticalAlignment.Center;
        title.Margin = new Thickness(14, 0, 0, 0);

        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        row.Margin = new Thickness(28, 22, 28, 18);
        title.SetValue(Grid.ColumnProperty, 1);
        row.Children.Add(icon);
        row.Children.Add(title);
        return row;
    }

    private Control Footer()
    {
        // As the cancel button, it responds to Escape. Closing without saving leaves the caller's
        // config untouched, because the edits live only in the controls and _speeds.
        var cancel = new Button { IsCancel = true };
        Loc.Bind(cancel, ContentControl.ContentProperty, "common.cancel");
        cancel.Classes.Add("ghost");
        cancel.Click += (_, _) => Close();
        _save.Classes.Add("accent");

        foreach (var b in new[] { cancel, _save })
        {
            b.Padding = new Thickness(20, 9);
            b.CornerRadius = new CornerRadius(10);
            b.FontSize = 13.5;
            b.MinWidth = 120;
            b.HorizontalContentAlignment = HorizontalAlignment.Center;
        }

        cancel.Background = Palette.Surface;
        cancel.BorderBrush = Palette.Border;
        cancel.BorderThickness = new Thickness(1);

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(cancel);
        row.Children.Add(_save);
        row.HorizontalAlignment = HorizontalAlignment.Right;

        return new Border
        {
            BorderBrush = Palette.Divider,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(28, 14, 28, 18),
            Child = row,
        };
    }

    /// <summary>
    /// Builds a bordered card with a tinted icon and a localized title, then stacks the given
    /// controls under it in order.
    /// </summary>
    private static Control Card(string icon, Avalonia.Media.Color accent, string titleKey,
        params Control[] content)
    {
        var iconBox = new Border
        {
            Width = 32, Height = 32, CornerRadius = new CornerRadius(10),
            Background = Palette.Tint(accent, 38),
            Child = Icons.Create(icon, 18, Palette.Solid(accent)),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var title = Loc.Text(titleKey);
        title.FontSize = 15;
        title.FontWeight = FontWeight.SemiBold;
        title.Foreground = Palette.Text;
        title.Margin = new Thickness(12, 0, 0, 0);
        title.VerticalAlignment = VerticalAlignment.Center;

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Margin = new Thickness(0, 0, 0, 4) };
        title.SetValue(Grid.ColumnProperty, 1);
        header.Children.Add(iconBox);
        header.Children.Add(title);

        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(header);
        foreach (var c in content)
            panel.Children.Add(c);

        return new Border
        {
            Background = Palette.Surface,
            BorderBrush = Palette.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(18, 16),
            Child = panel,
        };
    }

    private static Control Toggle(ToggleSwitch toggle, string titleKey, string descriptionKey)
    {
        var title = Loc.Text(titleKey);
        title.FontSize = 14;
        title.Foreground = Palette.Text;
        title.TextWrapping = TextWrapping.Wrap;
        var description = Loc.Text(descriptionKey);
        description.FontSize = 12.5;
        description.Foreground = Palette.TextMuted;
        description.TextWrapping = TextWrapping.Wrap;

        var labels = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 0) };
        labels.Children.Add(title);
        labels.Children.Add(description);

        // Screen readers announce the switch by its row title, because the switch itself shows no
        // text.
        Loc.Bind(toggle, AutomationProperties.NameProperty, titleKey);

        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        toggle.SetValue(Grid.ColumnProperty, 1);
        row.Children.Add(labels);
        row.Children.Add(toggle);
        return row;
    }

    /// <summary>
    /// A labelled field with its help text underneath.
    /// </summary>
    private static Control Field(string labelKey, Control input, string? hintKey = null)
    {
        var label = Loc.Text(labelKey);
        label.FontSize = 12.5;
        label.Foreground = Palette.TextMuted;

        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(label);
        stack.Children.Add(input);
        if (hintKey is not null)
            stack.Children.Add(Hint(hintKey));
        // The input's accessible name comes from the same localized key as its visible label.
        Loc.Bind(input, AutomationProperties.NameProperty, labelKey);
        return stack;
    }

    /// <summary>The step-rate field, with a note under it saying what kind of emitter the rate is for.</summary>
    private Control SpeedField()
    {
        // The cast holds because Field always returns a StackPanel. Adding the hint this way puts
        // it directly under the speed box.
        var field = (StackPanel)Field("settings.speed", _speed);
        field.Children.Add(_speedHint);
        return field;
    }

    private static TextBlock Hint(string key)
    {
        var hint = Loc.Text(key);
        hint.FontSize = 12;
        hint.Foreground = Palette.TextFaint;
        hint.TextWrapping = TextWrapping.Wrap;
        return hint;
    }

    private static Control Divider() => new Border { Height = 1, Background = Palette.Divider };

    private static ToggleSwitch Switch()
    {
        // Clearing both content values removes the built-in on/off text, leaving the row labels
        // from Toggle as the only description.
        var s = new ToggleSwitch { OnContent = null, OffContent = null, MinWidth = 0,
            VerticalAlignment = VerticalAlignment.Center };
        return s;
    }
}
