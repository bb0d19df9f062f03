using Avalonia.Controls.Shapes;
using Avalonia.Media;

namespace CyroTo.Tray.Ui;

/// Theme-aware colors — a copy of cyroto-admin's globals.css tokens. The one
/// departure: BgColor stays a Color so the loading mask can wipe the window's own page out of
/// its current background (dark or light).
internal static class Palette
{
    public static bool IsLight { get; private set; }

    public static event Action? Changed;

    /// Switches between the admin web panel's dark and light tokens. Every brush below is a
    /// SolidColorBrush whose .Color is reassigned in place, so the menu, the window and the
    /// loading mask repaint together — their resources hold these same instances.
    public static void SetTheme(bool light)
    {
        // Skipping a repeat request avoids a second repaint and a Changed event for a theme
        // already showing. IsLight starts false, and the static constructor has already painted
        // dark.
        if (light == IsLight)
            return;
        IsLight = light;
        Paint();
        // Raised after Paint, so handlers read the new colors. It runs on the caller's thread.
        Changed?.Invoke();
    }

    private sealed record Theme(
        string Bg, string Surface, string SurfaceHover, string SurfacePressed,
        string Border, string BorderStrong, string Divider,
        string Text, string TextStrong, string TextMuted, string TextFaint,
        string Menu, string MenuBorder, string MenuHover, string MenuPressed);

    /// globals.css @theme tokens with no :root.light override — dark by default.
    private static readonly Theme Dark = new("#0E1116", "#161A21", "#1D222B", "#12161C",
        "#252B35", "#394252", "#1F242D", "#E9EDF2", "#FFFFFF", "#8E98A8", "#5E6776",
        "#171B22", "#2C3340", "#252C38", "#1D232D");

    /// :root.light — the admin panel's light tokens, white surfaces on a pale blue-gray ground.
    private static readonly Theme Light = new("#F3F5F8", "#FFFFFF", "#F2F5F9", "#E7EBF1",
        "#DCE1E9", "#C2CAD6", "#E5E9EF", "#1A1F27", "#000000", "#5B6576", "#8A93A2",
        "#FFFFFF", "#D5DBE4", "#EEF2F7", "#E3E8EF");

    public static readonly Color Blue = Color.Parse("#4C8DFF");
    public static readonly Color Violet = Color.Parse("#9D7CFF");
    public static readonly Color Amber = Color.Parse("#F2B84B");
    public static readonly Color Teal = Color.Parse("#2EC4B6");
    public static readonly Color Green = Color.Parse("#3FB950");
    public static readonly Color Red = Color.Parse("#F0605A");
    public static readonly Color Gray = Color.Parse("#7D8796");

    // On the light ground the dark accents above wash out; darker copies for light surfaces.
    // Unmapped hues draw their dark color on the light ground too.
    private static readonly Dictionary<Color, Color> LightAccents = new()
    {
        [Blue] = Color.Parse("#2F6FE0"),
        [Violet] = Color.Parse("#7550E0"),
        [Amber] = Color.Parse("#B7700F"),
        [Teal] = Color.Parse("#0F968A"),
        [Green] = Color.Parse("#1F883D"),
        [Red] = Color.Parse("#D23F3A"),
        [Gray] = Color.Parse("#6B7482"),
    };

    // Surfaces read by name from the XAML theme, so these are reassigned in place — the
    // Application resources hold the same instances.
    public static readonly SolidColorBrush Bg = new();
    public static readonly SolidColorBrush Surface = new();
    public static readonly SolidColorBrush SurfaceHover = new();
    public static readonly SolidColorBrush SurfacePressed = new();
    public static readonly SolidColorBrush Border = new();
    public static readonly SolidColorBrush BorderStrong = new();
    public static readonly SolidColorBrush Divider = new();

    public static readonly SolidColorBrush Text = new();
    public static readonly SolidColorBrush TextStrong = new();
    public static readonly SolidColorBrush TextMuted = new();
    public static readonly SolidColorBrush TextFaint = new();

    public static readonly SolidColorBrush Menu = new();
    public static readonly SolidColorBrush MenuBorder = new();
    public static readonly SolidColorBrush MenuHover = new();
    public static readonly SolidColorBrush MenuPressed = new();

    public static readonly FontFamily Mono = new("Cascadia Mono, Consolas, Menlo, DejaVu Sans Mono, monospace");
    public static readonly FontFamily Brand = new("avares://cyroto-tray/Assets/Fonts#Play");

    /// <summary>
    /// Keyed by the untinted accent and alpha, not by the shown color, so Paint can rederive each
    /// cached brush for either theme.
    /// </summary>
    private static readonly Dictionary<(Color, byte), SolidColorBrush> Accents = new();

    /// <summary>
    /// Every brush starts out without a color until Paint runs. The static constructor paints
    /// before any member is used, after all the field initializers, Accents included.
    /// </summary>
    static Palette() => Paint();

    public static Color BgColor => Bg.Color;

    /// The accent for the current theme.
    public static Color Themed(Color accent)
        => IsLight && LightAccents.TryGetValue(accent, out var light) ? light : accent;

    /// A hue's light-surface counterpart, whatever the current theme. Unmapped hues come
    /// back unchanged.
    public static Color LightOf(Color accent)
        => LightAccents.TryGetValue(accent, out var light) ? light : accent;

    /// A solid accent fill for the current theme.
    public static IBrush Solid(Color c) => Accent(c, 255);
    /// The accent at ~15% alpha — the soft chip behind tinted glyphs.
    public static IBrush Tint(Color c, byte alpha = 38) => Accent(c, alpha);

    /// <summary>
    /// Each (color, alpha) pair always gets the same shared instance. Paint rewrites that
    /// instance's Color when the theme switches, so callers should not mutate it. The lock covers
    /// lookups racing Paint's enumeration.
    /// </summary>
    private static SolidColorBrush Accent(Color c, byte alpha)
    {
        lock (Accents)
        {
            if (!Accents.TryGetValue((c, alpha), out var brush))
                Accents[(c, alpha)] = brush = new SolidColorBrush(WithAlpha(Themed(c), alpha));
            return brush;
        }
    }

    private static void Paint()
    {
        // Accents are repainted after the named surfaces, under the same lock Accent uses.
        var t = IsLight ? Light : Dark;
        Set(Bg, t.Bg); Set(Surface, t.Surface); Set(SurfaceHover, t.SurfaceHover);
        Set(SurfacePressed, t.SurfacePressed); Set(Border, t.Border); Set(BorderStrong, t.BorderStrong);
        Set(Divider, t.Divider); Set(Text, t.Text); Set(TextStrong, t.TextStrong);
        Set(TextMuted, t.TextMuted); Set(TextFaint, t.TextFaint);
        Set(Menu, t.Menu); Set(MenuBorder, t.MenuBorder); Set(MenuHover, t.MenuHover); Set(MenuPressed, t.MenuPressed);
        // Accent fills keep their hue and alpha; only the hue steps to its light shade.
        lock (Accents)
            foreach (var ((accent, alpha), brush) in Accents)
                brush.Color = WithAlpha(Themed(accent), alpha);
    }

    private static void Set(SolidColorBrush brush, string hex) => brush.Color = Color.Parse(hex);
    /// <summary>
    /// Replaces the accent's own alpha. For example, Tint's default 38 gives 38/255, about 15%.
    /// </summary>
    private static Color WithAlpha(Color c, byte alpha) => Color.FromArgb(alpha, c.R, c.G, c.B);
}
