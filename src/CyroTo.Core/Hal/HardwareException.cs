namespace CyroTo.Core.Hal;

/// <summary>Отказ оборудования или обмена с ним: текст — для оператора.</summary>
public class HardwareException : Exception
{
    /// <summary>
    /// The message is shown to the operator unchanged.
    /// </summary>
    public HardwareException(string message) : base(message)
    {
    }
}

/// <summary>Устройство пропало с шины (USB отключён) — открытие заново, а не повтор.</summary>
public sealed class DeviceDetachedException : HardwareException
{
    /// <summary>
    /// Derives from HardwareException, so catching the base type also catches detachment.
    /// </summary>
    public DeviceDetachedException(string message) : base(message)
    {
    }
}
