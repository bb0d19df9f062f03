using System.Text;

namespace CyroTo.Core.Devices.SfpTotal;

/// <summary>
/// Сборка команд и разбор ответов командного протокола прошивки SFP_Total.
/// </summary>
public static class SfpTotalCommands
{
    /// <summary>
    /// Фраза чтения: <c>r&lt;таб&gt;&lt;SS&gt;&lt;A&gt;&lt;смещ&gt;&lt;дл-1&gt;</c>;
    /// длину кодирует count−1, все поля — в шестнадцатеричном виде.
    /// </summary>
    public static string BuildRead(SfpTotalType type, byte deviceAddr, byte page,
        byte offset, int count)
    {
        // The length is sent as count−1 in two hex digits: 1 → "00", 256 → "FF".
        if (count is < 1 or > 256)
            throw new ArgumentOutOfRangeException(nameof(count), "Длина 1..256");
        // Example: Qsfp (3), address 0xA0, page 0, offset 0x80, 128 bytes → "r3A000807F".
        return $"r{(int)type}{deviceAddr:X2}{page:X2}{offset:X2}{count - 1:X2}";
    }

    /// <summary>
    /// Фраза записи: <c>w</c>/<c>W</c> + <c>&lt;таб&gt;&lt;SS&gt;&lt;A&gt;&lt;смещ&gt;
    /// &lt;дл-1&gt;</c> + данные слитно. <c>W</c> — с проверочным чтением,
    /// <c>w</c> — без него.
    /// </summary>
    public static string BuildWrite(SfpTotalType type, byte deviceAddr, byte page,
        byte offset, ReadOnlyMemory<byte> data, bool readBack)
    {
        var length = data.Length;
        // Same 1..256 rule as reads, because the length field holds length−1 in one byte.
        if (length is < 1 or > 256)
            throw new ArgumentOutOfRangeException(nameof(data), "Длина данных 1..256");
        var sb = new StringBuilder();
        sb.Append(readBack ? 'W' : 'w').Append((int)type)
            .Append(deviceAddr.ToString("X2")).Append(page.ToString("X2"))
            .Append(offset.ToString("X2")).Append((length - 1).ToString("X2"));
        // Each data byte follows as two hex digits, with no separators.
        foreach (var b in data.Span) sb.Append(b.ToString("X2"));
        return sb.ToString();
    }

    /// <summary>
    /// Разбор ASCII-дампа ответа: в каждой строке байты берутся после двоеточия
    /// и до первой вертикальной черты — после неё идёт ASCII-представление.
    /// </summary>
    public static byte[] ParseDump(string response, int expectedCount)
    {
        var data = new List<byte>(expectedCount);
        foreach (var line in response.Split('\n'))
        {
            var text = line.Trim();
            var colon = text.IndexOf(':');
            if (colon < 0)
                continue;
            // Only the text between the colon and the first '|' is parsed, so the ASCII column is
            // never read as data.
            foreach (var token in text[(colon + 1)..].Split('|')[0]
                .Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Only two-character hex tokens count as bytes; tokens of any other length are
                // skipped.
                if (token.Length == 2 && byte.TryParse(token, System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture, out var value))
                {
                    data.Add(value);
                    // Parsing stops at expectedCount. A short or empty dump returns fewer bytes,
                    // so callers must check the length.
                    if (data.Count >= expectedCount)
                        return data.ToArray();
                }
            }
        }
        return data.ToArray();
    }
}
