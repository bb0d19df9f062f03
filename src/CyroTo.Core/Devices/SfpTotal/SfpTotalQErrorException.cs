using CyroTo.Core.Hal;

namespace CyroTo.Core.Devices.SfpTotal;

/// <summary>Устройство явно сообщило об ошибке (QERR:…) — это не шум связи, а факт.</summary>
public sealed class SfpTotalQErrorException : HardwareException
{
    /// <summary>
    /// Null when the device message carried no parsable code after QERR:.
    /// </summary>
    public string? QErrCode { get; }

    public SfpTotalQErrorException(string? qErrCode, string message) : base(message)
    {
        QErrCode = qErrCode;
    }
}
