/*
 * Turns a STATUS reply into a ModulePresence by choosing one line format for the whole reply,
 * matching each line against the slot table and returning on the first line whose flag is "0".
 * Recognised slot lines with no such flag give "not present"; an empty or wholly unrecognised
 * reply gives null.
 */
using CyroTo.Core.Hal;

namespace CyroTo.Core.Devices.SfpTotal;

/// <summary>
/// Разбор ответа STATUS. Поддерживаются две формы строк разъёмов:
/// краткая (<c>SFP  :</c>, флаг в восьмой позиции) и с полем <c>MOD_ABS=</c>
/// (<c>[SFP]:</c>). Флаг «0» означает, что модуль вставлен.
/// </summary>
public static class SfpTotalStatus
{
    private static readonly (string Short, string ModAbs, TransceiverKind Kind)[] Slots =
    [
        ("GBIC :", "[GBIC]:", TransceiverKind.Gbic),
        ("SFP  :", "[SFP]:", TransceiverKind.Sfp),
        ("XFP  :", "[XFP]:", TransceiverKind.Xfp),
        ("QSFP :", "[QSFP]:", TransceiverKind.Qsfp),
        ("OSFP :", "[OSFP]:", TransceiverKind.Osfp),
    ];

    public static ModulePresence? Parse(string response)
    {
        if (string.IsNullOrEmpty(response))
            return null;
        // The format is decided once for the whole reply, so if any line contains MOD_ABS=,
        // short-form lines are no longer matched.
        var modAbsForm = response.Contains("MOD_ABS=", StringComparison.OrdinalIgnoreCase);
        var anyRecognized = false;
        foreach (var raw in response.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            foreach (var (shortMarker, modAbsMarker, kind) in Slots)
            {
                var marker = modAbsForm ? modAbsMarker : shortMarker;
                if (!line.StartsWith(marker, StringComparison.Ordinal))
                    continue;
                anyRecognized = true;
                char flag;
                if (modAbsForm)
                {
                    var m = line.IndexOf("MOD_ABS=", StringComparison.OrdinalIgnoreCase);
                    // "MOD_ABS=" is eight characters, so m + 8 is the flag right after it; a
                    // missing or cut-off field counts as '1', absent.
                    flag = m >= 0 && m + 8 < line.Length ? line[m + 8] : '1';
                }
                else
                {
                    // Index 7 is the eighth character, two past the six-character marker; a line
                    // too short to hold it counts as absent.
                    flag = line.Length > 7 ? line[7] : '1';
                }
                if (flag == '0')
                    return new ModulePresence(true, kind);
            }
        }
        return anyRecognized ? new ModulePresence(false, TransceiverKind.Unknown) : null;
    }
}
