using System.Reflection;

namespace CyroTo.Core.Licensing;

/// <summary>Зашитые в сборку якоря доверия лицензирования: SPKI Root1 и лицензионных ключей.</summary>
public static class LicenseTrustAnchors
{
    static readonly string[] LicKids = { "lic1", "lic2" };

    /// <summary>
    /// Собрать LicenseTrust из ресурсов licensing/root1.spki и licensing/{kid}.spki; null, если
    /// якоря root1 нет (сборка без встроенных ключей — тогда лицензия недоступна, LICENSE.md §5.1).
    /// </summary>
    public static LicenseTrust? TryLoadEmbedded()
    {
        var asm = typeof(LicenseTrustAnchors).Assembly;
        var root1 = ReadResource(asm, "licensing/root1.spki");
        if (root1 is null) return null;
        // Ordinal comparer, so kid lookup is case-sensitive.
        var lic = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var kid in LicKids)
        {
            var spki = ReadResource(asm, $"licensing/{kid}.spki");
            // A missing {kid}.spki is skipped, so any subset of LicKids may load.
            if (spki is not null) lic[kid] = spki;
        }
        // Root1 alone is not enough: with no licence key loaded the result is also null.
        return lic.Count == 0 ? null : new LicenseTrust(root1, lic);
    }

    static byte[]? ReadResource(Assembly asm, string logicalName)
    {
        using var s = asm.GetManifestResourceStream(logicalName);
        if (s is null) return null;
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }
}
