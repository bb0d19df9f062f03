namespace CyroTo.Core.Hw;

/// <summary>
/// Фабрика источника аппаратных компонентов для текущей ОС.
/// </summary>
public static class HwComponentSource
{
    /// <summary>
    /// Windows gets WindowsHwSource; every other OS, including macOS, gets UnixHwSource.
    /// </summary>
    public static IHwComponentSource ForCurrentOs()
        => OperatingSystem.IsWindows() ? new WindowsHwSource() : new UnixHwSource();
}
