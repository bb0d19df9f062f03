/*
 * Shows the operation journal in a live, non-modal window and offers copy, save and clear actions
 * for it. The constructor builds the layout, fills the list once from a snapshot with Rebuild,
 * then subscribes to the journal's Added and Cleared events and to language changes. It
 * unsubscribes from all three when the window closes. The displayed rows and the plain-text export
 * both come from OperationJournal, but the list puts the last snapshot entry on top, while the
 * export keeps snapshot order.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using CyroTo.Server.Dsl;
using CyroTo.Tray.Ui;

using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using AvaloniaIOPath = Avalonia.Platform.Storage.FilePickerFileType;



namespace CyroTo.Tray;

/// <summary>
/// Окно тетради операций: что сервер сделал за эту сессию, вживую.
/// Открывается плиткой в панели, не модально — её можно оставить открытой
/// рядом с Claude и наблюдать за каждым его вызовом.
/// </summary>
public sealed class JournalWindow : Window
{
    /// <summary>
    /// Cap on rows kept in the list as new entries arrive. OnAdded enforces it, but Rebuild does
    /// not.
    /// </summary>
    private const int MaxRows = 500;
    private readonly OperationJournal _journal;
    private readonly StackPanel _rows = new();
    /// <summary>
    /// Placeholder shown instead of rows. It shares one Panel with _rows, so both occupy the same
    /// area, and UpdateCount keeps it visible only while the list is empty.
    /// </summary>
    private readonly TextBlock _empty = Loc.Text("journal.empty");
    /// <summary>
    /// Line under the title. It holds the optional row count and the journal capacity, and
    /// UpdateCount rewrites it.
    /// </summary>
    private readonly TextBlock _subtitle = new()
    {
        FontSize = 12.5,
        Foreground = Palette.TextMuted,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 4, 0, 0)
    };

    public JournalWindow(OperationJournal journal)
    {
        _journal = journal;
        Loc.Bind<JournalWindow>(this, TitleProperty, "journal.title");
        Icon = App.LoadIcon();
        Width = 760;
        Height = 560;
        MinWidth = 560;
        MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Palette.Bg;
        WindowChrome.Follow(this);
        Loc.Follow(this);
        AddStyles();

        _empty.Foreground = Palette.TextMuted;
        _empty.TextWrapping = TextWrapping.Wrap;
        _empty.HorizontalAlignment = HorizontalAlignment.Center;
        _empty.TextAlignment = TextAlignment.Center;
        _empty.MaxWidth = 420;
        _empty.Margin = new Thickness(0, 60);

        var title = Loc.Text("tile.journal");
        title.FontSize = 20;
        title.FontWeight = FontWeight.SemiBold;
        title.Foreground = Palette.Text;
        title.VerticalAlignment = VerticalAlignment.Center;

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                Action("copy", "journal.copy", CopyAsync),
                Action("save", "journal.save", SaveAsync),
                Action("clear", "journal.clear", () => { _journal.Clear(); return Task.CompletedTask; }),
            }
        };

        // Title sits in the star column and actions in the Auto column to its right. The subtitle
        // takes the second row across both columns.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), RowDefinitions = new RowDefinitions("Auto,Auto") };
        Grid.SetColumn(actions, 1);
        Grid.SetRow(_subtitle, 1);
        Grid.SetColumnSpan(_subtitle, 2);
        header.Children.Add(title);
        header.Children.Add(actions);
        header.Children.Add(_subtitle);

        var list = new Border
        {
            Background = Palette.Surface,
            BorderBrush = Palette.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(4),
            Margin = new Thickness(0, 18, 0, 0),
            Child = new ScrollViewer { Content = new Panel { Children = { _empty, _rows } } }
        };

        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            Margin = new Thickness(24, 20, 24, 24),
            Children = { header, list }
        };
        Grid.SetRow(list, 1);

        // The initial fill happens before the handlers are attached.
        Rebuild();
        _journal.Added += OnAdded;
        _journal.Cleared += OnCleared;
        Loc.Changed += Rebuild;
        // Detaching on close stops the journal and Loc from keeping the closed window alive. It
        // also stops them from updating controls that are no longer shown.
        Closed += (_, _) =>
        {
            _journal.Added -= OnAdded;
            _journal.Cleared -= OnCleared;
            Loc.Changed -= Rebuild;
        };
    }

    /// <summary>
    /// Clears the list and refills it from a fresh snapshot. Each entry is inserted at index 0,
    /// which reverses the order, so the snapshot's last entry ends up first. Language changes also
    /// run this method, so every row's text is localized again.
    /// </summary>
    private void Rebuild()
    {
        _rows.Children.Clear();
        foreach (var e in _journal.Snapshot())
            _rows.Children.Insert(0, Row(e));
        UpdateCount();
    }

    /// <summary>
    /// Post queues the work on the UI thread, so the handler is correct whichever thread raises
    /// Added. Rows are trimmed from the bottom: with 500 rows shown, a new entry goes on top and
    /// the 501st row is removed.
    /// </summary>
    private void OnAdded(JournalEntry e) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
    {
        _rows.Children.Insert(0, Row(e));
        while (_rows.Children.Count > MaxRows)
            _rows.Children.RemoveAt(_rows.Children.Count - 1);
        UpdateCount();
    });

    private void OnCleared() => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
    {
        _rows.Children.Clear();
        UpdateCount();
    });

    /// <summary>
    /// With 3 rows, the subtitle becomes the plural form of journal.count for 3, then " · ", then
    /// journal.sub formatted with the capacity. With 0 rows, only the journal.sub part remains.
    /// </summary>
    private void UpdateCount()
    {
        var n = _rows.Children.Count;
        _empty.IsVisible = n == 0;
        _subtitle.Text = (n == 0 ? "" : Loc.Plural("journal.count", n) + " · ") + Loc.F("journal.sub", _journal.Capacity);
    }

    private static Control Row(JournalEntry e)
    {
        // Chooses the dot colour from the level, with blue for Info and for any unlisted level.
        // Error rows also get red message text.
        var color = LevelColor(e.Level);

        // The three columns hold the time, the dot and the wrapping message. Time and dot are
        // top-aligned so they stay beside the first line of a wrapped message.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*") };
        var time = new TextBlock
        {
            Text = e.Time.ToString("HH:mm:ss"),
            FontFamily = Palette.Mono,
            FontSize = 12.5,
            Foreground = Palette.TextFaint,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 0, 0)
        };
        var dot = new Ellipse { Width = 8, Height = 8, Fill = Palette.Solid(color), Margin = new Thickness(12, 6, 12, 0), VerticalAlignment = VerticalAlignment.Top };
        var text = new SelectableTextBlock { Text = Loc.Journal(e), FontSize = 13.5, Foreground = e.Level == JournalLevel.Error ? Palette.Solid(Palette.Red) : Palette.Text, TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(dot, 1);
        Grid.SetColumn(text, 2);
        grid.Children.Add(time);
        grid.Children.Add(dot);
        grid.Children.Add(text);

        // The "row" class connects this border to the hover style added in AddStyles.
        return new Border
        {
            Padding = new Thickness(14, 9),
            CornerRadius = new CornerRadius(10),
            Child = grid,
            Classes = { "row" }
        };
    }

    private static Color LevelColor(JournalLevel level) => level switch
    {
        JournalLevel.Success => Palette.Green,
        JournalLevel.Warning => Palette.Amber,
        JournalLevel.Error => Palette.Red,
        _ => Palette.Blue,
    };

    /// <summary>Журнал простым текстом — чтобы приложить к запросу, скопировать в issue.</summary>
    private string Export()
    {
        var all = _journal.Snapshot();
        // Width is the longest localized level label, so every label is padded to it and the
        // messages line up. If labels have lengths 4 and 7, a 4-letter label gets 3 trailing
        // spaces. An empty journal gives width 0 and an empty string.
        var width = all.Count == 0 ? 0 : all.Max(e => LevelText(e.Level).Length);
        var sb = new StringBuilder();
        foreach (var e in all)
            sb.Append(e.Time.ToString("yyyy-MM-dd HH:mm:ss")).Append("  ")
              .Append(LevelText(e.Level).PadRight(width)).Append("  ")
              .AppendLine(Loc.Journal(e));
        return sb.ToString();
    }

    private async Task CopyAsync()
    {
        // When no clipboard is available, the copy action silently does nothing.
        var clip = Clipboard;
        if (clip != null) await clip.SetTextAsync(Export());
    }

    private async Task SaveAsync()
    {
        var picker = new FilePickerSaveOptions
        {
            Title = Loc.T("journal.saveTitle"),
            SuggestedFileName = $"cyroto-journal-{DateTime.Now:yyyyMMdd-HHmm}.txt",
            DefaultExtension = "txt",
            FileTypeChoices = [new AvaloniaIOPath(Loc.T("journal.fileType")) { Patterns = ["*.txt"] }]
        };
        var file = await StorageProvider.SaveFilePickerAsync(picker);
        // A null file means no target was chosen in the picker, so nothing is written.
        if (file == null) return;
        await using var stream = await file.OpenWriteAsync();
        // UTF8Encoding(true) writes a byte-order mark. The writer is disposed before the stream,
        // which flushes the text into it.
        await using var writer = new StreamWriter(stream, new UTF8Encoding(true));
        await writer.WriteAsync(Export());
    }

    private static Button Action(string icon, string textKey, Func<Task> onClick)
    {
        var text = Loc.Text(textKey);
        text.FontSize = 13;
        text.Foreground = Palette.Text;
        text.VerticalAlignment = VerticalAlignment.Center;
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            Children =
            {
                Icons.Create(icon, 16, Palette.TextMuted),
                text
            }
        };
        var button = new Button
        {
            Content = content,
            Padding = new Thickness(12, 7),
            Background = Palette.Surface,
            BorderBrush = Palette.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Classes = { "ghost" }
        };
        // Ties the accessible name to the same localization key as the visible label, so both
        // follow language changes.
        Loc.Bind<Button>(button, AutomationProperties.NameProperty, textKey);
        // The click handler awaits the action, so an exception from CopyAsync or SaveAsync
        // surfaces from this event handler.
        button.Click += async (_, _) => await onClick();
        return button;
    }

    /// <summary>
    /// Used only by Export. The levels map to their own keys, and any other level falls back to the
    /// info label.
    /// </summary>
    static string LevelText(JournalLevel level)
    {
        var key = level switch
        {
            JournalLevel.Success => "level.success",
            JournalLevel.Warning => "level.warning",
            JournalLevel.Error => "level.error",
            _ => "level.info"
        };
        return Loc.T(key);
    }

    private void AddStyles()
    {
        var styles = Styles;
        // Hover highlight for journal rows. It matches only Border elements that carry the "row"
        // class set in Row.
        styles.Add(new Style(x => x.OfType<Border>().Class("row").Class(":pointerover"))
        {
            Setters = { new Setter(Border.BackgroundProperty, Palette.SurfaceHover) }
        });
    }
}
