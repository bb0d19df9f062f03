/*
 * Recognises device replies that carry a QERR marker, extracts the upper-cased code after "QERR:",
 * flags the four codes treated as I2C bus failures, and turns a raw reply into an operator
 * message. Describe builds on IsQError and Code: text without QERR passes through trimmed, while a
 * QERR reply maps its code to a fixed sentence with the code appended.
 */
using System.Text.RegularExpressions;

namespace CyroTo.Core.Devices.SfpTotal;

/// <summary>
/// Понятные человеку описания кодов QERR (<c>QERR:CODE</c>), которые сообщает устройство.
/// </summary>
public static partial class QErrorCatalog
{
    /// <summary>
    /// Whitespace after the colon is allowed and case is ignored, so "qerr: mtodc" captures
    /// "mtodc", which Code then upper-cases to "MTODC".
    /// </summary>
    [GeneratedRegex(@"QERR:\s*([A-Za-z0-9_]+)", RegexOptions.IgnoreCase)]
    private static partial Regex CodeRegex();

    /// <summary>Сообщение, в котором устройство явно объявило ошибку (содержит подстроку QERR).</summary>
    public static bool IsQError(string? raw) =>
        !string.IsNullOrEmpty(raw) && raw.Contains("QERR", StringComparison.OrdinalIgnoreCase);

    /// <summary>Код после <c>QERR:</c> ("MTODC") или null, если сообщение не QERR.</summary>
    public static string? Code(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return null;
        var m = CodeRegex().Match(raw);
        return m.Success ? m.Groups[1].Value.ToUpperInvariant() : null;
    }

    /// <summary>Код означает отказ шины I2C.</summary>
    public static bool IsBusFatal(string? code) =>
        code is "W20" or "R20" or "SCL" or "SDA";

    /// <summary>Понятное описание ошибки для оператора.</summary>
    public static string Describe(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "Ошибка SFPTotal";
        // Non-QERR replies are shown as the device sent them, only trimmed.
        if (!IsQError(raw)) return raw.Trim();

        // A marker with no readable code, such as a bare "QERR", gives an empty code and so the
        // generic reason.
        var code = Code(raw) ?? "";
        var reason = code switch
        {
            "MTODC" or "MTDOC" => "К плате подключено больше одного трансивера.",
            "TRIAL" or "DEMO" => "Запись заблокирована: программатор не активирован.",
            "SFP_EMPTY" => "Модуль на плате не обнаружен.",
            "SCL" => "Ошибка шины I2C: линия тактирования (SCL) зависла или не отвечает.",
            "SDA" => "Ошибка шины I2C: линия данных (SDA) зависла или не отвечает.",
            "R20" => "Модуль не ответил на команду чтения.",
            "W20" => "Модуль не ответил на команду записи.",
            "W30" => "Запись отклонена: поле защищено от изменений.",
            "W48" => "Запись отклонена: страница или адрес не пишутся.",
            "X00" => "Модуль сообщил о внутренней ошибке (код 0x00).",
            "UNKNOWN" => "Неизвестная команда: программатор не распознал запрос.",
            _ => "Ошибка устройства SFPTotal."
        };
        // An empty code gets no suffix; code "W30" gives the W30 sentence followed by "
        // (QERR:W30)".
        return code.Length > 0 ? $"{reason} (QERR:{code})" : reason;
    }
}
