using System.Reflection;

namespace CyroTo.Core;

/// <summary>Версия сборки драйвера (informational version, без метаданных сборки после «+»).</summary>
public static class AppVersion
{
    /// <summary>
    /// Text from the first '+' onward is dropped. With neither attribute nor version, the result is
    /// "0.0.0".
    /// </summary>
    public static string Current { get; } =
        (typeof(AppVersion).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
         ?? typeof(AppVersion).Assembly.GetName().Version?.ToString() ?? "0.0.0").Split('+')[0];
}
