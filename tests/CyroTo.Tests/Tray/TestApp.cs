using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(CyroTo.Tests.Tray.TestApp))]

namespace CyroTo.Tests.Tray;

/// <summary>The tray's own App on Avalonia's headless platform (no display, no tray host), drawing with Skia so its fonts load.</summary>
public static class TestApp
{
    /// <summary>
    /// Real Skia text measurement lets tests compare TextBlock bounds against a dialog's width.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<CyroTo.Tray.App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
