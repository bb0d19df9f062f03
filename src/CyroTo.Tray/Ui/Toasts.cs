/*
 * Shows self-closing notification cards, each as its own topmost window that doesn't take focus,
 * and keeps every visible card stacked at one screen corner. Show builds the window on the UI
 * thread and starts it transparent. Only after the window opens is it added to the shared Open
 * list, every card re-stacked, and the new one made visible. A card closes on its timer, its close
 * button, or a left click when an action is given. Closing removes it from Open and re-stacks the
 * rest, with Open's order deciding each card's slot outward from the corner.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace CyroTo.Tray.Ui;

/// <summary>
/// Borderless always-on-top notification windows, stacked at the same corner Windows toasts use,
/// click → onClick. No tray balloon — those are deprecated and long silent on Win11.
/// </summary>
internal static class Toasts
{
    private const double Width = 360, Gap = 10;
    /// <summary>
    /// Cards in the order they were placed. It is changed only from UI-thread handlers.
    /// </summary>
    private static readonly List<Window> Open = new();

    public static void Show(
        string header, string title, string text, string? hint,
        Color accent, string icon, Action? onClick, TimeSpan? lifetime = null)
    {
        // Callers come from every corner — tray callbacks, the RPC receive loop, Task.Run — so hop to the
        // UI thread here once, instead of every caller having to remember to.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // Re-posting the same arguments makes the rest of the method run on the UI thread; the
            // caller returns before the toast exists.
            Dispatcher.UIThread.Post(() => Show(header, title, text, hint, accent, icon, onClick, lifetime));
            return;
        }
        // Opacity 0 hides the window until Arrange has moved it into its slot.
        var window = new Window
        {
            SystemDecorations = SystemDecorations.None,
            Topmost = true,
            ShowInTaskbar = false,
            ShowActivated = false,
            CanResize = false,
            SizeToContent = SizeToContent.Height,
            Width = Width,
            Background = Brushes.Transparent,
            TransparencyLevelHint = [WindowTransparencyLevel.Transparent],
            Opacity = 0,
            Title = title,
            // Keep the direction in step with the language instead of falling back to the shell's LTR.
            FlowDirection = Loc.Direction
        };

        var iconBox = new Border
        {
            Width = 36, Height = 36, CornerRadius = new CornerRadius(11),
            Background = Palette.Tint(accent, 38), Child = Icons.Create(icon, 20, Palette.Solid(accent)),
            VerticalAlignment = VerticalAlignment.Top
        };
        var body = new StackPanel { Margin = new Thickness(12, 0, 8, 0), Spacing = 3, Children =
            {
                new TextBlock { Text = header, FontSize = 11.5, Foreground = Palette.TextFaint },
                new TextBlock { Text = title, FontSize = 14.5, FontWeight = FontWeight.SemiBold,
                    Foreground = Palette.Solid(accent), TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = text, FontSize = 12.5, LineHeight = 18, Foreground = Palette.Text,
                    TextWrapping = TextWrapping.Wrap }
            } };
        // The hint appears only with a click action, because without onClick the card doesn't
        // react to clicks.
        if (hint != null && onClick != null)
            body.Children.Add(new TextBlock
            {
                Text = hint, FontSize = 12, Foreground = Palette.Solid(Palette.Blue),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0)
            });

        var close = new Button
        {
            Content = new TextBlock { Text = "×", FontSize = 16, Foreground = Palette.TextMuted },
            Padding = new Thickness(8, 0, 8, 2),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(8),
            VerticalAlignment = VerticalAlignment.Top
        };
        close.Classes.Add("ghost");
        // An unnamed tray control is unreadable to Narrator and to Voice Access's "show numbers" — a
        // screen-reader user couldn't dismiss the notification at all.
        Loc.Bind(close, AutomationProperties.NameProperty, "common.close");
        Loc.Bind(close, ToolTip.TipProperty, "common.close");
        close.Click += (_, _) => window.Close();
        
        // The icon sits in column 0 by default; the text takes the remaining width between it and
        // the close button.
        var content = new Grid { ColumnDefinitions = new("Auto,*,Auto") };
        Grid.SetColumn(body, 1); Grid.SetColumn(close, 2);
        content.Children.Add(iconBox); content.Children.Add(body); content.Children.Add(close);

        var card = new Border
        {
            Background = Palette.Surface,
            BorderBrush = Palette.Tint(accent, 102),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(14, 12, 8, 14),
            Child = content
        };
        if (onClick != null)
        {
            card.Cursor = new Cursor(StandardCursorType.Hand);
            card.PointerReleased += (_, e) =>
            {
                // Releases that start inside the close button are ignored, so dismissing a card
                // doesn't also run its action.
                if (e.InitialPressMouseButton != MouseButton.Left || e.Source is Visual v && IsInside(v, close)) return;
                // Closing first means the toast is gone even if onClick throws.
                window.Close();
                onClick();
            };
        }

        window.Content = card;
        AutomationProperties.SetName(window, header + ": " + title);

        // The countdown starts only once the card is positioned and visible.
        var timer = new DispatcherTimer { Interval = lifetime ?? TimeSpan.FromSeconds(10) };
        timer.Tick += (_, _) => { timer.Stop(); window.Close(); };
        // Hovering stops the countdown; leaving starts it again.
        card.PointerEntered += (_, _) => timer.Stop();
        card.PointerExited += (_, _) => timer.Start();

        // Position once the window's real size is measured, then fade in.
        window.Opened += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            // Posted at Background priority so layout has run and Bounds holds the measured height
            // that Arrange reads.
            Open.Add(window);
            Arrange();
            window.Opacity = 1;
            timer.Start();
        }, DispatcherPriority.Background);
        window.Closed += (_, _) =>
        {
            timer.Stop();
            // Every close path (timer, button, click) ends here, so the remaining cards close the
            // gap.
            Open.Remove(window);
            Arrange();
        };
        window.Show();
    }

    /// <summary>Bottom-right on Windows/Linux, top-right on macOS (menu-bar convention), in logical pixels.</summary>
    private static void Arrange()
    {
        // The oldest card picks the screen for all of them. With no cards open, there is nothing
        // to place and Arrange returns.
        var anchor = Open.FirstOrDefault();
        var screen = anchor?.Screens.ScreenFromWindow(anchor) ?? anchor?.Screens.Primary;
        if (screen == null) return;
        var work = screen.WorkingArea;
        double s = screen.Scaling;
        // Work area and positions are in device pixels, so logical sizes are multiplied by the
        // scaling; at scaling 1.5 the margin is 18.
        int margin = (int)(12 * s);

        bool top = OperatingSystem.IsMacOS();
        int offset = 0;
        foreach (var w in Open)
        {
            int wPx = (int)Math.Ceiling(w.Bounds.Width * s), hPx = (int)Math.Ceiling(w.Bounds.Height * s);
            int x = work.Right - wPx - margin;
            // At scaling 1, after a 100-high first card the offset is 110. The second card then
            // sits 110 further from the corner: lower on macOS, higher elsewhere.
            int y = top ? work.Y + margin + offset : work.Bottom - hPx - margin - offset;
            w.Position = new PixelPoint(x, y);
            offset += hPx + (int)(Gap * s);
        }
    }

    private static bool IsInside(Visual v, Visual container)
    {
        // Walking up the parents means a press on the close button's inner text still counts as
        // inside it.
        for (Visual? c = v; c != null; c = c.GetVisualParent())
            if (c == container) return true;
        return false;
    }
}
