using Avalonia.Controls;

namespace CyroTo.Tray.Ui;

/// <summary>
/// Themes a borderless host's own window chrome — the non-client frame Windows draws around it.
///
/// The host paints its own bar in the right color, but the frame around it is painted by DWM.
/// <c>DWMWA_USE_IMMERSIVE_DARK_MODE</c> is the switch for it, and it only takes effect while the window
/// is <i>active</i>. The host is never active: it must not steal focus. So a live theme change toggles
/// the non-client activation state to make DWM redraw the frame.
/// </summary>
internal static class WindowChrome
{
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE_OLD = 19;
    private const int DWMWA_CAPTION_COLOR = 35;
    private const uint WM_NCACTIVATE = 0x86;

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    // Sending WM_NCACTIVATE makes DWM redraw the frame without activating the window.
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint SendMessage(nint hwnd, uint msg, nint wParam, nint lParam);

    public static void Follow(Window window)
    {
        if (!OperatingSystem.IsWindows()) return;
        // Covers a window that is already realized. Otherwise the handle check returns early and
        // the Opened handler applies it.
        Apply(window, false);
        // applied the moment DWM creates the frame — the first paint has to be right, or the frame shows
        // the light frame once before flipping, which is the flicker this fixes
        window.Opened += (_, _) => Apply(window, false);
        Action onChanged = () => Apply(window, true);
        Palette.Changed += onChanged;
        // unsubscribe or a closed settings window stays rooted by the palette and repaints a dead window
        window.Closed += (_, _) => Palette.Changed -= onChanged;
    }

    /// <param name="repaint">Only for live theme switches — the initial paint runs before the frame exists,
    /// and toggling activation then would flash the window before it has been shown.</param>
    private static void Apply(Window window, bool repaint)
    {
        try
        {
            var handle = window.TryGetPlatformHandle()?.Handle ?? nint.Zero;
            if (handle == nint.Zero) return; // not realized yet
            int dark = Palette.IsLight ? 0 : 1;
            // If attribute 20 is rejected with a non-zero result, the older attribute 19 is tried
            // with the same value.
            if (DwmSetWindowAttribute(handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int)) != 0)
                DwmSetWindowAttribute(handle, DWMWA_USE_IMMERSIVE_DARK_MODE_OLD, ref dark, sizeof(int));
            // BGR COLORREF; the caption and the bar above it read as one band
            var bgc = Palette.BgColor;
            // For example, R=0x20, G=0x30 and B=0x40 pack to 0x403020, with red in the low byte.
            int colour = bgc.R | (bgc.G << 8) | (bgc.B << 16);
            DwmSetWindowAttribute(handle, DWMWA_CAPTION_COLOR, ref colour, sizeof(int));

            // A hidden window has no frame on screen to redraw, and flipping activation would
            // flash it.
            if (repaint && window.IsVisible)
            {
                // flip the non-client activation state and back so DWM redraws the frame
                bool active = window.IsActive;
                // Sends the opposite state first, then the current one, so activation ends where
                // it started.
                SendMessage(handle, WM_NCACTIVATE, active ? 0 : 1, 0);
                SendMessage(handle, WM_NCACTIVATE, active ? 1 : 0, 0);
            }
        }
        catch
        {
            // A frame that can't be themed is cosmetic; the window must not stop opening over it.
        }
    }
}
