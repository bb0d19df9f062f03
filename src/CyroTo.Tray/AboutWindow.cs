/*
 * Builds the About window entirely in code: a header with the bundled logo and the product name, a
 * localized description, a card of version, OS and runtime rows, and link buttons that open URLs.
 * The constructor sets the window up and calls Rebuild, which replaces the whole Content with a
 * new page plus footer. Rebuild is also subscribed to the static Loc.Changed event, so a language
 * switch regenerates every localized string, and it is unsubscribed on Closed so the event no
 * longer reaches a closed window. The static helpers Card, Row, Link and Para return standalone
 * controls that BuildPage composes.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CyroTo.Core;
using CyroTo.Tray.Ui;

namespace CyroTo.Tray;

/// <summary>
/// The About dialog: the CyroTo logomark, the product name shown in brand type, the release
/// version, an environment card (version, OS, runtime), and a site / docs link row. Content
/// rebuilds on a language switch; the close button below it stays pinned to the bottom edge.
/// </summary>
public sealed class AboutWindow : Window
{
    public AboutWindow()
    {
        Loc.Bind(this, TitleProperty, "tile.about");
        Icon = App.LoadIcon();
        Width = 560;
        MinWidth = 480;
        // Width stays fixed at 560 while height follows the content, so a rebuild in a language
        // with longer text grows or shrinks the window vertically.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Palette.Bg;
        WindowChrome.Follow(this);
        Loc.Follow(this);
        // The first build runs before the subscription, so the window has content even if the
        // language never changes.
        Rebuild();
        Loc.Changed += Rebuild;
        // Without this, the static event would keep a reference to the closed window and keep
        // rebuilding it on each language change.
        Closed += (_, _) => Loc.Changed -= Rebuild;
    }

    /// <summary>
    /// Each call discards the previous controls and creates new ones, including a fresh Bitmap,
    /// rather than updating text in place.
    /// </summary>
    private void Rebuild()
    {
        var stack = new StackPanel();
        stack.Children.Add(BuildPage());
        stack.Children.Add(Footer());
        Content = stack;
    }

    private Control BuildPage()
    {
        var page = new StackPanel { Margin = new Thickness(28, 24, 28, 20), Spacing = 16 };

        var mark = new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://cyroto-tray/Assets/cyroto.png"))),
            Width = 64, Height = 64, VerticalAlignment = VerticalAlignment.Center,
            // the About dialog keeps its LTR anchor — the mark and the name read left to right
            FlowDirection = Avalonia.Media.FlowDirection.LeftToRight,
        };
        // High-quality interpolation applies whenever the image is drawn at a size other than its
        // native one, here 64 by 64.
        RenderOptions.SetBitmapInterpolationMode(mark, Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
        var titleBlock = new StackPanel { Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Spacing = 3 };
        // The product name is a fixed string and is not passed through Loc, so it reads the same
        // in every language.
        titleBlock.Children.Add(new TextBlock { Text = "CyroTo Driver", FontSize = 25, FontFamily = Palette.Brand, FontWeight = FontWeight.Bold, Foreground = Palette.Text });
        titleBlock.Children.Add(new TextBlock
        {
            Text = Loc.F("main.subtitle", AppVersion.Current),
            FontSize = 12.5, Foreground = Palette.TextMuted, TextWrapping = TextWrapping.Wrap,
        });
        // The "Auto,*" columns give the mark its own 64-pixel width and leave the rest to the
        // title block, where the subtitle can wrap.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        Grid.SetColumn(titleBlock, 1);
        header.Children.Add(mark);
        header.Children.Add(titleBlock);
        page.Children.Add(header);

        page.Children.Add(Para(Loc.T("about.text")));

        // Only the labels are localized; the values come straight from the runtime, with the OS
        // description and the architecture joined by a middle dot.
        page.Children.Add(Card(
            Row(Loc.T("about.row.version"), AppVersion.Current),
            Row(Loc.T("about.row.os"), $"{RuntimeInformation.OSDescription} · {RuntimeInformation.OSArchitecture}"),
            Row(Loc.T("about.row.runtime"), RuntimeInformation.FrameworkDescription)
        ));

        // A WrapPanel moves a link to the next line when translated titles do not fit side by
        // side.
        var links = new WrapPanel { Orientation = Orientation.Horizontal };
        links.Children.Add(Link(Loc.T("about.site"), Loc.SiteUrl()));
        links.Children.Add(Link(Loc.T("help.docs.title"), Loc.DocsUrl("cyroto/getting-started/what-is-cyroto")));
        page.Children.Add(links);
        return page;
    }

    private Control Footer()
    {
        // IsCancel makes Escape trigger this button, so Escape closes the window just as a click
        // does.
        var copy = new Button { Content = Loc.T("common.close"), Padding = new Thickness(20, 9), CornerRadius = new CornerRadius(10), FontSize = 13.5, MinWidth = 120, HorizontalAlignment = HorizontalAlignment.Right, HorizontalContentAlignment = HorizontalAlignment.Center, IsCancel = true };
        copy.Classes.Add("accent");
        copy.Click += (_, _) => Close();
        // Only the top border edge is drawn, which separates the footer from the page above it.
        return new Border
        {
            BorderBrush = Palette.Divider, BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(28, 14, 28, 18), Child = copy,
        };
    }

    /// <summary>
    /// Rows are stacked in the order given; with no rows the result is an empty bordered box.
    /// </summary>
    private static Control Card(params Control[] rows)
    {
        var inner = new StackPanel { Spacing = 2 };
        foreach (var row in rows) inner.Children.Add(row);
        return new Border
        {
            Background = Palette.Surface, BorderBrush = Palette.Border, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14), Padding = new Thickness(18, 12), Child = inner,
        };
    }

    private static Control Row(string label, string value, bool mono = false)
    {
        var labelBlock = new TextBlock { Text = label, FontSize = 13.5, Foreground = Palette.TextMuted, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 16, 0) };
        var valueBlock = new SelectableTextBlock
        {
            Text = value, FontSize = 13.5, FontFamily = mono ? Palette.Mono : FontFamily.Default,
            Foreground = Palette.Text, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Right,
            FlowDirection = Avalonia.Media.FlowDirection.LeftToRight, // a URL's "//" must not mirror
        };
        // The label column sizes to its text and the value takes the remaining width,
        // right-aligned and wrapping when it is long.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Margin = new Thickness(0, 5) };
        Grid.SetColumn(valueBlock, 1);
        grid.Children.Add(labelBlock);
        grid.Children.Add(valueBlock);
        return grid;
    }

    private static Control Link(string title, string url)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        content.Children.Add(new TextBlock
        {
            Text = title, FontSize = 13.5, Foreground = Palette.Solid(Palette.Blue),
            TextDecorations = TextDecorations.Underline, VerticalAlignment = VerticalAlignment.Center,
        });
        var icon = Icons.Create("external", 14, Palette.Solid(Palette.Blue));
        icon.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(icon);

        // The -6 left margin cancels the 6-pixel padding so the link text lines up with the page
        // edge, and the 18-pixel right margin spaces consecutive links.
        var button = new Button
        {
            Content = content, Padding = new Thickness(6, 4), Margin = new Thickness(-6, 0, 18, 0),
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(8),
        };
        button.Classes.Add("ghost");
        // The button content is a panel rather than text, so screen readers get the title through
        // the automation name.
        AutomationProperties.SetName(button, title);
        ToolTip.SetTip(button, url);
        button.Click += (_, _) => App.OpenUrl(url);
        return button;
    }

    private static TextBlock Para(string text) =>
        new()
        {
            Text = text, FontSize = 13.5, LineHeight = 20, Foreground = Palette.TextMuted,
            TextWrapping = TextWrapping.Wrap,
        };
}
