/*
 * Builds a fixed-width modal window showing a glyph for the message kind, the title as a coloured
 * heading and the wrapped message text, with an OK button and, when a cancel label is given, a
 * Cancel button. The private constructor is reached only through the two static entry points,
 * which show the window modally over the owner. ShowAsync passes no cancel label and only awaits
 * closing, while AskAsync always supplies one and returns true when OK closed the window and false
 * for Cancel. Glyph and Accent map the kind to a symbol and a brush.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using CyroTo.Tray.Ui;

namespace CyroTo.Tray.Dialogs;

public enum MessageKind { Info, Warning, Error, Question }

/// <summary>Самодельный модальный диалог: сообщение + кнопки (ОК / ОК+Отмена).</summary>
public sealed class MessageDialog : Window
{
    private MessageDialog(string title, string message, MessageKind kind, string okText, string? cancelText)
    {
        Title = title;
        Icon = App.LoadIcon();
        Background = Palette.Bg;
        WindowChrome.Follow(this);
        Loc.Follow(this);
        // Width is fixed, but SizeToContent.Height lets the window grow taller as the wrapped
        // message gets longer.
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var icon = new TextBlock
        {
            Text = Glyph(kind), FontSize = 28, Margin = new Thickness(0, 0, 14, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };

        var text = new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, FontSize = 15, Foreground = Accent(kind), TextWrapping = TextWrapping.Wrap };
        var sub = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        var right = new StackPanel { Spacing = 0, Children = { text, sub } };

        // DockPanel docks children to the left by default and fills with the last one, so the icon
        // sits at the left and the text column takes the remaining width.
        var body = new DockPanel
        {
            Children = { icon, right },
        };

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(0, 18, 0, 0),
        };

        // Cancel is added before OK, so in the right-aligned row OK ends up rightmost; IsCancel
        // binds the Escape key to it.
        if (cancelText is not null)
        {
            var cancel = new Button { Content = cancelText, IsCancel = true };
            cancel.Click += (_, _) => Close(false);
            buttons.Children.Add(cancel);
        }

        // IsDefault binds Enter to OK, and Close(true) is the value AskAsync's ShowDialog<bool>
        // returns.
        var ok = new Button { Content = okText, IsDefault = true };
        ok.Click += (_, _) => Close(true);
        buttons.Children.Add(ok);

        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Children = { body, buttons },
        };
    }

    /// <summary>
    /// The cancel label is null here, so only one button appears, labelled with the localized close
    /// text; the true passed to Close is discarded because this ShowDialog has no result type.
    /// </summary>
    public static Task ShowAsync(Window owner, string title, string message, MessageKind kind = MessageKind.Info) =>
        new MessageDialog(title, message, kind, Loc.T("common.close"), null).ShowDialog(owner);

    public static Task<bool> AskAsync(Window owner, string title, string message,
        string? okText = null, string? cancelText = null, MessageKind kind = MessageKind.Question) =>
        new MessageDialog(title, message, kind, okText ?? Loc.T("common.yes"), cancelText ?? Loc.T("common.cancel")).ShowDialog<bool>(owner);

    private static string Glyph(MessageKind kind) => kind switch
    {
        MessageKind.Warning => "⚠",
        MessageKind.Error => "✖",
        MessageKind.Question => "❓",
        _ => "ℹ",
    };

    /// <summary>
    /// Info and Question both fall to the default arm and share SteelBlue.
    /// </summary>
    private static IBrush Accent(MessageKind kind) => kind switch
    {
        MessageKind.Warning => Brushes.DarkOrange,
        MessageKind.Error => Brushes.IndianRed,
        _ => Brushes.SteelBlue,
    };
}
