using CyroTo.Core.Access;
using CyroTo.Core.Hal;

namespace CyroTo.Core.Devices;

/// <summary>Программный TX_DIS: чтение/запись бита в байте управления модуля.
/// Для модулей без аппаратного TX_DIS (по смыслу SFF-8636 / CMIS).</summary>
public static class SoftLaserControl
{
    /// <summary>(банк, страница, байт управления, маска битов отключения). Маска 255 = весь байт.</summary>
    private static (string bank, int page, int control, byte active)? Layout(TransceiverKind kind) => kind switch
    {
        // SFF-8472 A2, байт 110, бит 6 — soft TX_DIS.
        TransceiverKind.Sfp or TransceiverKind.SfpPlus or TransceiverKind.Gbic => ("A2", 0, 110, 0b0100_0000),
        // XFP: A0, байт 110, бит 6.
        TransceiverKind.Xfp => ("A0", 0, 110, 0b0100_0000),
        // SFF-8636 A0, байт 86, бит i = TX_DIS канала i (active = 1 → выключить).
        TransceiverKind.Qsfp or TransceiverKind.Qsfp28 => ("A0", 0, 86, 0b0000_1111),
        // CMIS: страница 16, байт 130, все восемь каналов.
        TransceiverKind.QsfpDd or TransceiverKind.Osfp or TransceiverKind.SfpDd => ("A0", 16, 130, 0xFF),
        _ => null
    };

    /// <summary>
    /// Passed to IModuleTypeAware before the read so the access uses the matching memory map. Sfp,
    /// SfpPlus and Gbic fall to "SFP".
    /// </summary>
    private static string SlotName(TransceiverKind kind) => kind switch
    {
        TransceiverKind.Xfp => "XFP",
        TransceiverKind.Qsfp or TransceiverKind.Qsfp28 => "QSFP",
        TransceiverKind.QsfpDd => "QSFP-DD",
        TransceiverKind.Osfp => "OSFP",
        TransceiverKind.SfpDd => "SFP-DD",
        _ => "SFP"
    };

    /// <summary>Состояние программного TX: true = включён, false = выключен.</summary>
    public static async Task<bool?> ReadOnAsync(ITransceiverProgrammer prog, TransceiverKind kind, CancellationToken ct = default)
    {
        // A kind without a layout yields null instead of throwing, so callers can treat soft TX as
        // unavailable.
        if (Layout(kind) is not { } l) return null;
        (prog as IModuleTypeAware)?.SetModuleType(SlotName(kind));
        var b = await prog.ReadAsync(l.bank, l.page, l.control, 1, ct);
        // An empty reply means the state is unknown.
        if (b.Length < 1) return null;
        // On only when none of the masked disable bits are set. For QSFP, one disabled lane (0x01)
        // already reads as off.
        return (b[0] & l.active) == 0;
    }

    public static async Task SetOnAsync(ITransceiverProgrammer prog, TransceiverKind kind, bool on, CancellationToken ct = default)
    {
        // Unlike ReadOnAsync, a kind without a layout throws here.
        var l = Layout(kind)
            ?? throw new HardwareException($"soft TX_DIS: неизвестная раскладка для {kind}");
        (prog as IModuleTypeAware)?.SetModuleType(SlotName(kind));
        var cur = await prog.ReadAsync(l.bank, l.page, l.control, 1, ct);
        // An empty read is treated as 0. The write then contains only the disable bits.
        byte b = cur.Length > 0 ? cur[0] : (byte)0;
        // Only masked bits change. For QSFP with 0xF5, on gives 0xF0 and off gives 0xFF.
        byte newB = on ? (byte)(b & ~l.active) : (byte)(b | l.active);
        if (newB == b) return; // не пишем без нужды
        await prog.WriteAsync(l.bank, l.page, l.control, [newB], ct);
    }
}
