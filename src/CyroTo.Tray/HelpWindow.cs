/*
 * Builds the help window as one scrollable page of localized text and rebuilds that page whenever
 * the UI language changes. The constructor sizes the window, adds a hover style for buttons
 * carrying the "tile" class, then calls Rebuild once and subscribes it to Loc.Changed until the
 * window closes. BuildPage stacks a header, the docs button and a run of bordered sections. The
 * sections are assembled from small static helpers (Section, Para, Step, Bullet, Mono), each of
 * which returns one styled control. The caller-supplied address is the only page text not looked
 * up through Loc, and it is shown verbatim in a selectable monospace box.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using CyroTo.Core;
using CyroTo.Tray.Ui;

namespace CyroTo.Tray;

/// <summary>
/// CyroTo → Support — the user's manual. One left-to-right reading
/// order: what the app is → first start → every button → what the
/// support info means → trouble → where the journal is. Shown in the
/// UI language (Loc), so a Russian tray explains itself in Russian.
/// </summary>
public sealed class HelpWindow : Window
{
    /// <summary>Relative path of the help page on the public docs
    /// site, without the locale segment — Loc.DocsUrl adds that
    /// from the current language.</summary>
    internal const string DocsPath = "cyroto/getting-started/what-is-cyroto";

    /// <summary>
    /// Kept as a field rather than used once, because Rebuild runs again on every language change
    /// and must place the same address into the fresh page.
    /// </summary>
    private readonly string _webUrl;

    public HelpWindow(string webUrl)
    {
        _webUrl = webUrl;
        // The title is bound to a key rather than assigned once, so it does not need to be part of
        // Rebuild.
        Loc.Bind<HelpWindow>(this, TitleProperty, "help.title");
        Icon = App.LoadIcon();
        // The default is 700×680, with a floor of 520×420 set by the next lines; taller content is
        // handled by the ScrollViewer that Rebuild creates, not by growing the window.
        Width = 700;
        Height = 680;
        MinWidth = 520;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Palette.Bg;
        WindowChrome.Follow(this);
        Loc.Follow(this);

        // Page action buttons light up on hover
        Styles.Add(new Style(x => x.OfType<Button>()
                                 .Class("tile").Class(":pointerover")
                                 .Template()
                                 .OfType<ContentPresenter>()
                                 .Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty,
                    Palette.SurfaceHover),
                new Setter(ContentPresenter.BorderBrushProperty,
                    Palette.BorderStrong),
            },
        });

        // The first build happens here so the window has content before it is shown; the
        // subscription below lets later language switches redraw it.
        Rebuild();
        Loc.Changed += Rebuild;
        // Loc.Changed is reached through the type, so it is a static event; without this removal,
        // a closed window would stay referenced and keep rebuilding on every later language
        // change.
        Closed += (_, _) => Loc.Changed -= Rebuild;
    }

    private void Rebuild()
    {
        // Replaces the whole tree instead of updating individual texts, so every Loc.T and
        // Loc.DocsUrl call runs again in the new language; a new ScrollViewer also means the
        // scroll position returns to the top.
        Content = new ScrollViewer { Content = BuildPage() };
    }

    private Control BuildPage()
    {
        var page = new StackPanel { Margin = new Thickness(28, 24, 28, 28), Spacing = 14 };

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        header.Children.Add(new Border
        {
            Width = 48,
            Height = 48,
            CornerRadius = new CornerRadius(15),
            Background = Palette.Tint(Palette.Teal, 38),
            Child = Icons.Create("help", 26, Palette.Solid(Palette.Teal)),
        });

        var titles = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2,
        };
        titles.Children.Add(new TextBlock
        {
            Text = Loc.T("tile.help"),
            FontSize = 22,
            FontWeight = FontWeight.SemiBold,
            Foreground = Palette.Text,
        });
        // Not localized: a fixed product name plus the running version, so it reads the same in
        // every language.
        titles.Children.Add(new TextBlock
        {
            Text = "CyroTo Driver " + AppVersion.Current,
            FontSize = 12.5,
            Foreground = Palette.TextMuted,
        });
        header.Children.Add(titles);
        page.Children.Add(header);

        // The blue button sits at the top of the help page, the first
        // thing the user sees.
        page.Children.Add(DocsButton());

        // The sections follow the reading order given in the class summary; each is one bordered
        // card built by Section.
        page.Children.Add(Section(Loc.T("help.what.title"),
            Para(Loc.T("help.what.text"))));

        page.Children.Add(Section(Loc.T("help.start.title"),
            Step(1, Loc.T("help.start.1")),
            Step(2, Loc.T("help.start.2")),
            Step(3, Loc.T("help.start.3"))));

        // Each bullet's term reuses the tile label key, so the manual names the buttons exactly as
        // the tray shows them in the current language.
        page.Children.Add(Section(Loc.T("help.buttons.title"),
            Bullet(Loc.T("tile.browser"),   Loc.T("help.buttons.browser")),
            Bullet(Loc.T("tile.settings"),  Loc.T("help.buttons.settings")),
            Bullet(Loc.T("tile.journal"),   Loc.T("help.buttons.journal")),
            Bullet(Loc.T("tile.help"),      Loc.T("help.buttons.help")),
            Bullet(Loc.T("tile.updates"),   Loc.T("help.buttons.updates")),
            Bullet(Loc.T("tile.about"),     Loc.T("help.buttons.about"))));

        page.Children.Add(Section(Loc.T("help.info.title"),
            Bullet(Loc.T("info.service"), Loc.T("help.info.service")),
            Bullet(Loc.T("info.license"), Loc.T("help.info.license")),
            Bullet(Loc.T("info.hwid"),    Loc.T("help.info.hwid")),
            Bullet(Loc.T("info.device"),  Loc.T("help.info.device"))));

        // After the four trouble bullets comes the raw web address, in a copyable Mono box, so the
        // user can paste it into a browser by hand.
        page.Children.Add(Section(Loc.T("help.trouble.title"),
            Bullet(Loc.T("help.trouble.nolink.term"),    Loc.T("help.trouble.nolink")),
            Bullet(Loc.T("help.trouble.noprog.term"),    Loc.T("help.trouble.noprog")),
            Bullet(Loc.T("help.trouble.notray.term"),    Loc.T("help.trouble.notray")),
            Bullet(Loc.T("help.trouble.nobrowser.term"), Loc.T("help.trouble.nobrowser")),
            Mono(_webUrl)));

        // The heading reuses the journal tile's label instead of a separate help key.
        page.Children.Add(Section(Loc.T("tile.journal"),
            Para(Loc.T("help.files.journal"))));

        return page;
    }

    /// <summary>
    /// The one blue, outlined button on the page: it opens the public
    /// docs site in the user's browser. The subtitle names the host,
    /// the tooltip shows the full URL.
    /// </summary>
    private static Control DocsButton()
    {
        // The URL is resolved at build time, so each Rebuild yields a link for the language then
        // active.
        var url = Loc.DocsUrl(DocsPath);
        // Only the host part, without scheme or path, goes into the subtitle. new Uri throws if
        // DocsUrl returns a string that is not an absolute URI.
        var host = new Uri(url).Host;

        // The 16 left margin separates the text from the icon box; the 8 right margin separates it
        // from the small external-link icon.
        var content = new StackPanel { Margin = new Thickness(16, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center, Spacing = 4 };
        content.Children.Add(new TextBlock
        {
            Text = Loc.T("help.docs.title"),
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            Foreground = Palette.Text,
            TextWrapping = TextWrapping.WrapWithOverflow,
        });
        content.Children.Add(new TextBlock
        {
            Text = Loc.F("help.docs.sub", host),
            FontSize = 12.5,
            Foreground = Palette.TextMuted,
            TextWrapping = TextWrapping.WrapWithOverflow,
        });

        // Three columns: the icon (Auto), the text (*, taking the remaining width so it can wrap)
        // and the external-link mark (Auto).
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        var iconBox = new Border
        {
            Width = 54,
            Height = 54,
            CornerRadius = new CornerRadius(16),
            Background = Palette.Tint(Palette.Blue, 38),
            Child = Icons.Create("journal", 28, Palette.Solid(Palette.Blue)),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var external = Icons.Create("external", 16, Palette.TextFaint);
        external.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(content, 1);
        Grid.SetColumn(external, 2);
        // iconBox is given no column, so it stays in column 0 by default.
        grid.Children.Add(iconBox);
        grid.Children.Add(content);
        grid.Children.Add(external);

        // Stretch on both the button and its content lets the grid's star column span the full
        // page width. Without it, the button would shrink to its content.
        var button = new Button
        {
            Content = grid,
            MinHeight = 96,
            Padding = new Thickness(18, 16),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = Palette.Surface,
            BorderBrush = Palette.Tint(Palette.Blue, 102),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
        };
        // The "tile" class is what the constructor's pointer-over style selects, so this button is
        // the one on the page that gets the hover colours.
        button.Classes.Add("tile");
        // The content is a grid of icons and text blocks, so the title is given explicitly as the
        // accessible name.
        AutomationProperties.SetName(button, Loc.T("help.docs.title"));
        ToolTip.SetTip(button, url);
        button.Click += (_, _) => App.OpenUrl(url);
        return button;
    }

    /// <summary>
    /// Puts the heading first and then the body controls in argument order; with an empty body, the
    /// card holds only the heading.
    /// </summary>
    private static Control Section(string title, params Control[] body)
    {
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            Foreground = Palette.Text,
        });
        foreach (var item in body)
            stack.Children.Add(item);

        return new Border
        {
            Background = Palette.Surface,
            BorderBrush = Palette.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(18, 14),
            Child = stack,
        };
    }

    /// <summary>
    /// Bullet copies the same size (13.5), line height (20) and colour, so steps, bullets and
    /// paragraphs line up as one body text.
    /// </summary>
    private static TextBlock Para(string text) => new()
    {
        Text = text,
        FontSize = 13.5,
        LineHeight = 20,
        Foreground = Palette.TextMuted,
        TextWrapping = TextWrapping.WrapWithOverflow,
    };

    /// <summary>
    /// The number is printed as given inside a 22-pixel circle. The circle is top-aligned, so it
    /// stays beside the first line when the text wraps.
    /// </summary>
    private static Control Step(int n, string text)
    {
        var badge = new Border
        {
            Width = 22,
            Height = 22,
            CornerRadius = new CornerRadius(11),
            Background = Palette.Tint(Palette.Teal, 38),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock
            {
                Text = n.ToString(),
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                Foreground = Palette.Solid(Palette.Teal),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };

        var paragraph = Para(text);
        // The 10 left margin gives a gap from the badge; the 1 top margin nudges the first text
        // line toward the badge's centre.
        paragraph.Margin = new Thickness(10, 1, 0, 0);

        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        Grid.SetColumn(paragraph, 1);
        row.Children.Add(badge);
        row.Children.Add(paragraph);
        return row;
    }

    private static Control Bullet(string term, string text)
    {
        // The top margin of 8 centres the 5-pixel dot on the first 20-pixel line: (20 − 5) / 2 =
        // 7.5, rounded to 8.
        var dot = new Ellipse
        {
            Width = 5,
            Height = 5,
            Fill = Palette.TextFaint,
            Margin = new Thickness(4, 8, 10, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };

        var line = new TextBlock
        {
            FontSize = 13.5,
            LineHeight = 20,
            TextWrapping = TextWrapping.WrapWithOverflow,
            Foreground = Palette.TextMuted,
        };
        // The term is a bold run in the main text colour; the dash and explanation after it keep
        // the block's muted foreground.
        line.Inlines!.Add(new Run(term) { Foreground = Palette.Text, FontWeight = FontWeight.SemiBold });
        line.Inlines!.Add(new Run(" — " + text));

        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        Grid.SetColumn(line, 1);
        row.Children.Add(dot);
        row.Children.Add(line);
        return row;
    }

    /// <summary>
    /// Selectable text lets the user copy the address. Left-to-right flow is set explicitly, so the
    /// address keeps its character order whatever flow direction the surrounding layout has.
    /// </summary>
    private static Control Mono(string text) => new Border
    {
        Background = Palette.Bg,
        BorderBrush = Palette.Border,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(10, 6),
        Child = new SelectableTextBlock
        {
            Text = text,
            FontFamily = Palette.Mono,
            FontSize = 12.5,
            Foreground = Palette.Text,
            TextWrapping = TextWrapping.WrapWithOverflow,
            FlowDirection = FlowDirection.LeftToRight,
        },
    };
}
