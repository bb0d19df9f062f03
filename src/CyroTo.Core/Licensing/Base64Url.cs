namespace CyroTo.Core.Licensing;

/// <summary>
/// Строгий base64url (RFC 4648 §5) без выравнивания «=»: «+», «/», пробелы, «=» и
/// неканонический хвост (ненулевые лишние биты) — отказ.
/// </summary>
public static class Base64Url
{
    public static string Encode(ReadOnlySpan<byte> data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] Decode(string text) =>
        TryDecode(text, out var data) ? data : throw new FormatException("Не строгий base64url");

    public static bool TryDecode(string text, out byte[] data)
    {
        data = [];
        // A length of 4n+1 cannot come from unpadded base64, because one leftover character
        // carries only 6 bits. It is rejected before decoding.
        if (text is null || text.Length % 4 == 1) return false;
        foreach (var c in text)
        {
            if (!(c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_')) return false;
        }
        var b64 = text.Replace('-', '+').Replace('_', '/');
        // This restores the padding the decoder needs. A length of 6 gets "==", a length of 7 gets
        // "=", and a multiple of 4 gets none.
        b64 += new string('=', (4 - b64.Length % 4) % 4);
        try
        {
            data = Convert.FromBase64String(b64);
        }
        catch (FormatException)
        {
            return false;
        }
        // Каноничность: обратное кодирование обязано дать тот же текст.
        if (Encode(data) != text)
        {
            data = [];
            return false;
        }
        return true;
    }
}
