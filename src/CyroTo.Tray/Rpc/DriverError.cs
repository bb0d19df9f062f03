namespace CyroTo.Tray.Rpc;

/// <summary>A typed error from the Driver. <see cref="Code"/> is stable — match on it, never on <see cref="System.Exception.Message"/>.</summary>
public sealed class DriverError : Exception
{
    /// <summary>
    /// Code is stored apart from the message text so callers can match on it whatever the message
    /// says.
    /// </summary>
    public DriverError(string code, string message) : base(message) => Code = code;
    public string Code { get; }
}
