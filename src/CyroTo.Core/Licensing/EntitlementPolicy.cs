using System;
using CyroTo.Core.Hal;

namespace CyroTo.Core.Licensing;

/// <summary>
/// Решение о допуске операции с модулем (<see cref="EntitlementPolicy.Evaluate"/>).
/// </summary>
public readonly record struct EntitlementDecision(bool Allowed, EntitlementDenial Denial, string? Reason)
{
    public static readonly EntitlementDecision Allow = new(true, EntitlementDenial.None, null);

    public static EntitlementDecision Deny(EntitlementDenial denial, string reason) => new(false, denial, reason);
}

/// <summary>
/// Политика допуска к операциям с модулем.
/// </summary>
/// <remarks>
/// Политика (<see cref="Evaluate"/>):
/// <list type="number">
/// <item><description><see cref="ModuleOperation.Identity"/> и <see cref="ModuleOperation.Control"/> — всегда.</description></item>
/// <item><description>Права тира «term» — любая операция с любым форм-фактором.</description></item>
/// <item><description>Иначе — только форм-факторы тира «start» и чтение пустого носителя.</description></item>
/// </list>
/// </remarks>
public static class EntitlementPolicy
{
    /// <summary>Форм-факторы тира «start»: GBIC, SFP и SFP+.</summary>
    public static bool IsStartFormFactor(TransceiverKind kind) => kind switch
    {
        TransceiverKind.Gbic or TransceiverKind.Sfp or TransceiverKind.SfpPlus => true,
        _ => false,
    };

    /// <summary>Права тира «term»: лицензия не тира «start» в статусе Active, Grace или Suspended.</summary>
    public static bool HasTermRights(LicenseState? license) =>
        license is not null
        && !string.Equals(license.Tier, "start", StringComparison.Ordinal)
        && license.Status is LicenseStatus.Active or LicenseStatus.Grace or LicenseStatus.Suspended;

    /// <summary>
    /// Форм-фактор, по которому судится запись: для пустого носителя — по байту идентификатора цели (SFF-8024), иначе — прочитанный.
    /// </summary>
    public static TransceiverKind ResolveWriteGoverningKind(TransceiverKind oldKind, byte targetIdentifier) =>
        oldKind == TransceiverKind.Unknown ? Sff8024.Classify(targetIdentifier) : oldKind;

    /// <summary>
    /// Order matters. Identity and Control pass before any license check, and term rights are
    /// checked before form factor, so a term license also unlocks blank media and every kind.
    /// </summary>
    public static EntitlementDecision Evaluate(LicenseState? license, TransceiverKind kind, ModuleOperation op)
    {
        // Идентификация и управление доступны на любом тире и при любом статусе.
        if (op is ModuleOperation.Identity or ModuleOperation.Control)
        {
            return EntitlementDecision.Allow;
        }

        if (HasTermRights(license))
        {
            return EntitlementDecision.Allow;
        }

        if (IsStartFormFactor(kind))
        {
            return EntitlementDecision.Allow; // GBIC и SFP/SFP+ — без лицензии
        }

        // Чтение пустого носителя разрешено.
        if (kind == TransceiverKind.Unknown && op == ModuleOperation.Read)
        {
            return EntitlementDecision.Allow;
        }

        // This is reached only without term rights, for a non-start kind or for a non-Read
        // operation on a blank medium. Unknown stands for a blank medium here.
        return kind != TransceiverKind.Unknown
            ? EntitlementDecision.Deny(EntitlementDenial.FormFactor, "formfactor")
            : EntitlementDecision.Deny(EntitlementDenial.Blank, "blank"); // пустой носитель
    }
}
