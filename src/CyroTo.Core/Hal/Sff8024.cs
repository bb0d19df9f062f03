/*
 * Maps a module identifier byte to a TransceiverKind; both 0x0C and 0x0D give Qsfp, and any byte
 * not listed gives Unknown.
 */
namespace CyroTo.Core.Hal;

public static class Sff8024
{
    public static TransceiverKind Classify(byte identifier) => identifier switch
    {
        0x01 => TransceiverKind.Gbic,
        0x03 => TransceiverKind.Sfp,
        0x06 => TransceiverKind.Xfp,
        0x0C or 0x0D => TransceiverKind.Qsfp,
        0x11 => TransceiverKind.Qsfp28,
        0x18 => TransceiverKind.QsfpDd,
        0x19 => TransceiverKind.Osfp,
        0x1A => TransceiverKind.SfpDd,
        _ => TransceiverKind.Unknown,
    };
}
