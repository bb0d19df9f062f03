using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace CyroTo.Tray.Ui;

/// <summary>
/// Light/dark picker in two flavors: the compact sun·moon segment (host top bar) and the settings
/// option row (segment + title/description). The single mechanism for the runtime theme switch.
/// </summary>
internal sealed class ThemeSwitch : Border
{
    private readonly Button _light, _dark;

    public ThemeSwitch()
    {
        _light = Segment("sun", "main.theme.light", true);
        _dark = Segment("moon", "main.theme.dark", false);

        Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Children = { _light, _dark } };
        Padding = new Thickness(3);
        CornerRadius = new CornerRadius(10);
        Background = Palette.Surface;
        BorderBrush = Palette.Border;
        BorderThickness = new Thickness(1);
        VerticalAlignment = VerticalAlignment.Center;
        // Segment order is fixed (sun first); RTL would mirror it and leave the labels reversed against the icons.
        FlowDirection = FlowDirection.LeftToRight;
        Refresh();
        // Removing before adding keeps a re-attached switch from subscribing twice; Refresh picks
        // up a theme change made while detached.
        AttachedToVisualTree += (_, _) => { Palette.Changed -= Refresh; Palette.Changed += Refresh; Refresh(); };
        // Palette.Changed is static; staying subscribed after detach would keep this control
        // alive.
        DetachedFromVisualTree += (_, _) => Palette.Changed -= Refresh;
    }

    private Button Segment(string icon, string tipKey, bool light)
    {
        var b = new Button
        {
            Content = Icons.Create(icon, 16, Palette.TextMuted),
            Padding = new Thickness(8, 5),
            CornerRadius = new CornerRadius(7),
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center
        };
        b.Classes.Add("ghost");
        Loc.Bind(b, ToolTip.TipProperty, tipKey);
        // The buttons show only icons, so the tooltip text doubles as the accessible name.
        Loc.Bind(b, Avalonia.Automation.AutomationProperties.NameProperty, tipKey);
        b.Click += (_, _) => Palette.SetTheme(light);
        return b;
    }

    private void Refresh()
    {
        foreach (var (btn, icon, light) in new[] { (_light, "sun", true), (_dark, "moon", false) })
        {
            var on = Palette.IsLight == light;
            btn.Background = on ? Palette.Tint(Palette.Blue, 42) : Avalonia.Media.Brushes.Transparent;
            // The icon is rebuilt because its colour, together with the tinted background, marks
            // the active theme.
            btn.Content = Icons.Create(icon, 16, on ? Palette.Solid(Palette.Blue) : Palette.TextMuted);
        }
    }
}
