/*
 * Shows the current language's name between a globe icon and a chevron, and opens a flyout listing
 * every language in Loc.Languages as a two-column grid. The grid is rebuilt each time the flyout
 * opens, so its highlight always matches Loc.Current at that moment. Clicking an entry hides the
 * flyout and switches language through Loc.Set. The button's label follows Loc.Changed while the
 * picker is in the visual tree.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;

namespace CyroTo.Tray.Ui;

/// <summary>
/// The ghost language picker, as an Avalonia Button (overriding StyleKeyOverride so it picks up
/// the same theme as the other buttons) that shows a grid of the languages in a flyout. Rebinds
/// its text whenever the chosen language changes.
/// </summary>
internal sealed class LanguagePicker : Button
{
    private readonly TextBlock _name = new()
    {
        FontSize = 13.5,
        Foreground = Palette.Text,
        VerticalAlignment = VerticalAlignment.Center,
    };

    private readonly Flyout _flyout = new()
    {
        Placement = PlacementMode.BottomEdgeAlignedRight,
    };

    /// <summary>
    /// Without this, Avalonia would look up styles keyed by LanguagePicker and the theme's Button
    /// template would not apply.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Button);

    public LanguagePicker(bool stretch = false)
    {
        // Globe and chevron take their natural width; the name fills the rest, and the chevron is
        // pushed to the right edge because HorizontalContentAlignment is Stretch.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        Control globe = Icons.Create("browser", 16, Palette.TextMuted);
        Control chevron = Icons.Create("chevron", 14, Palette.TextMuted);
        globe.VerticalAlignment = chevron.VerticalAlignment = VerticalAlignment.Center;
        _name.Margin = new Thickness(8, 0, 10, 0);
        Grid.SetColumn(_name, 1);
        Grid.SetColumn(chevron, 2);
        grid.Children.Add(globe);
        grid.Children.Add(_name);
        grid.Children.Add(chevron);

        Content = grid;
        Padding = new Thickness(12, 7);
        CornerRadius = new CornerRadius(10);
        Background = Palette.Surface;
        BorderBrush = Palette.Border;
        BorderThickness = new Thickness(1);
        // When stretch is true the picker fills its parent's width; otherwise it sits at the
        // right.
        HorizontalAlignment = stretch ? HorizontalAlignment.Stretch : HorizontalAlignment.Right;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Center;
        Classes.Add("ghost");
        Loc.Bind<LanguagePicker>(this, ToolTip.TipProperty, "main.language");
        Loc.Bind<LanguagePicker>(this, AutomationProperties.NameProperty, "main.language");

        Flyout = _flyout;
        // No grid exists until the first open, and each open replaces the previous content.
        _flyout.Opening += (_, _) => _flyout.Content = BuildGrid();
        Refresh();
        // Subscribing here covers use before the picker is attached; the detach handler drops the
        // subscription so the event no longer references a removed picker.
        Loc.Changed += Refresh;
        DetachedFromVisualTree += (_, _) => Loc.Changed -= Refresh;
        AttachedToVisualTree += (_, _) =>
        {
            // Removing before adding keeps exactly one subscription, whether this is the first
            // attach (already subscribed) or a reattach after a detach; Refresh then picks up any
            // change missed while detached.
            Loc.Changed -= Refresh;
            Loc.Changed += Refresh;
            Refresh();
        };
    }

    private void Refresh()
    {
        _name.Text = Loc.Current.Name;
    }

    private Control BuildGrid()
    {
        var grid = new UniformGrid { Columns = 2 };
        foreach (Loc.Language lang in Loc.Languages)
        {
            // Selection is decided by Code alone, not by display name.
            bool selected = lang.Code == Loc.Current.Code;
            var name = new TextBlock
            {
                Text = lang.Name,
                FontSize = 13.5,
                Foreground = selected ? Palette.Solid(Palette.Blue) : Palette.Text,
                FontWeight = selected ? FontWeight.SemiBold : FontWeight.Normal,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var code = new TextBlock
            {
                Text = lang.Short,
                FontSize = 11,
                Foreground = Palette.TextFaint,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0),
            };
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            // A language without flag art leaves column 0 empty; the Auto column then collapses to
            // zero width, so the name starts at the left edge.
            Control? flag = Flags.Create(lang.Code);
            if (flag is not null)
            {
                flag.Margin = new Thickness(0, 0, 10, 0);
                row.Children.Add(flag);
            }
            Grid.SetColumn(name, 1);
            Grid.SetColumn(code, 2);
            row.Children.Add(name);
            row.Children.Add(code);

            // The fixed width makes every cell the same size, so the two columns line up.
            var item = new Button
            {
                Content = row,
                Width = 226,
                Padding = new Thickness(12, 7),
                Margin = new Thickness(2),
                CornerRadius = new CornerRadius(8),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = selected ? Palette.Tint(Palette.Blue, 34) : Brushes.Transparent,
                BorderThickness = new Thickness(0),
            };
            item.Classes.Add("ghost");
            AutomationProperties.SetName(item, lang.Name);
            string picked = lang.Code;
            item.Click += (_, _) =>
            {
                _flyout.Hide();
                // Clicking the language that is already selected only closes the flyout.
                if (picked != Loc.Current.Code)
                {
                    Loc.Set(picked);
                }
            };
            grid.Children.Add(item);
        }

        return grid;
    }
}
