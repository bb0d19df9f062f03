using System.Globalization;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using CyroTo.Server.Dsl;

namespace CyroTo.Tray.Ui;

/// <summary>
/// The UI language: string tables from the embedded Assets/Strings/&lt;code&gt;.json, the language's
/// culture for dates and its plural rules, and bindings that follow a language change. A key missing
/// from the current table falls back to English, then to the key itself.
/// </summary>
internal static class Loc
{
    public sealed record Language(string Code, string Name, string Short);

    private static readonly Language[] All = [new("en", "English", "EN"), new("ru", "Русский", "RU")];
    private static readonly Dictionary<string, Dictionary<string, string>> Tables = new();
    /// <summary>
    /// Weak references let a bound control be collected; entries whose target is gone are dropped
    /// on the next Set.
    /// </summary>
    private static readonly List<(WeakReference<AvaloniaObject> Target, AvaloniaProperty Property, string Key)> Bindings = new();

    public static event Action? Changed;

    /// <summary>
    /// Starts in the OS UI language when it is one of the two, otherwise English.
    /// </summary>
    public static Language Current { get; private set; } =
        All.FirstOrDefault(l => l.Code == CultureInfo.CurrentUICulture.TwoLetterISOLanguageName) ?? All[0];

    public static IReadOnlyList<Language> Languages => All;

    /// <summary>Both languages read left to right.</summary>
    public static FlowDirection Direction => FlowDirection.LeftToRight;

    private static CultureInfo Culture => CultureInfo.GetCultureInfo(Current.Code);

    /// <summary>Switch the language (an unknown code is ignored) and re-render everything bound.</summary>
    public static void Set(string code)
    {
        // Choosing the current language again returns early, so nothing is re-rendered and Changed
        // is not raised.
        if (All.FirstOrDefault(l => l.Code.Equals(code, StringComparison.OrdinalIgnoreCase)) is not { } language || language == Current)
            return;
        Current = language;
        lock (Bindings)
        {
            // Dead entries are pruned first so the list does not grow with every control created
            // and discarded.
            Bindings.RemoveAll(b => !b.Target.TryGetTarget(out _));
            foreach (var (target, property, key) in Bindings)
                if (target.TryGetTarget(out var alive)) alive.SetValue(property, T(key));
        }
        // Raised after the bindings are updated and outside the lock, so handlers see the new
        // texts.
        Changed?.Invoke();
    }

    /// <summary>Keep the window's flow direction in step with the language.</summary>
    public static void Follow(Window window)
    {
        window.FlowDirection = Direction;
        Action follow = () => window.FlowDirection = Direction;
        Changed += follow;
        // Changed is static and would keep a closed window alive through the handler; unsubscribe
        // on close.
        window.Closed += (_, _) => Changed -= follow;
    }

    public static string T(string key) => TryGet(key) ?? key;

    public static string? TryGet(string key) =>
        Table(Current.Code).GetValueOrDefault(key) ?? Table("en").GetValueOrDefault(key);

    public static string F(string key, params object?[] args) => string.Format(Culture, T(key), args);

    /// <summary>The form of <paramref name="key"/> ("one|few|many", "one|other") for <paramref name="count"/>, with the count in it.</summary>
    public static string Plural(string key, int count)
    {
        var forms = T(key).Split('|');
        // Russian forms: 1, 21, 101 → 0; 2–4, 22–24 → 1; 0, 5–20, 111, 112 → 2. Other languages:
        // only 1 takes form 0.
        int n = Math.Abs(count), form = Current.Code == "ru"
            ? n % 10 == 1 && n % 100 != 11 ? 0 : n % 10 is >= 2 and <= 4 && n % 100 is < 12 or > 14 ? 1 : 2
            : n == 1 ? 0 : 1;
        // Clamping guards a table with fewer forms, e.g. an English "one|other" fallback for a
        // Russian count of 5 gives form 2 and uses index 1.
        return string.Format(Culture, forms[Math.Min(form, forms.Length - 1)], count);
    }

    public static string Date(DateTime date) => date.ToString("d MMM yyyy", Culture);

    public static string DateTimeText(DateTime time) => time.ToString("d MMM yyyy, HH:mm", Culture);

    /// <summary>A journal entry's text: its key with its arguments.</summary>
    public static string Journal(JournalEntry entry) => F(entry.Key, [.. entry.Args]);

    public static string DocsUrl(string path) => $"https://docs.cyroto.example/{Current.Code}/{path}";

    public static string SiteUrl(string? path = null) => $"https://cyroto.example/{Current.Code}/{path}";

    public static TextBlock Text(string key)
    {
        var text = new TextBlock();
        Bind(text, TextBlock.TextProperty, key);
        return text;
    }

    /// <summary>Set <paramref name="property"/> to the key's text now and after every language change.</summary>
    public static void Bind<T>(T target, AvaloniaProperty property, string key) where T : AvaloniaObject
    {
        target.SetValue(property, Loc.T(key));
        lock (Bindings) Bindings.Add((new WeakReference<AvaloniaObject>(target), property, key));
    }

    private static Dictionary<string, string> Table(string code)
    {
        lock (Tables)
        {
            if (Tables.TryGetValue(code, out var table)) return table;
            using var stream = typeof(Loc).Assembly.GetManifestResourceStream($"strings.{code}.json");
            // A missing resource or null JSON caches an empty table, so lookups fall through to
            // English and then the key without rereading the assembly.
            return Tables[code] = stream is null ? new() : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new();
        }
    }
}
