using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Platform;
using Avalonia.Threading;
using System.Diagnostics;

namespace CyroTo.Tray.Ui;

/// The splash's shine-only icon, one 256px viewBox: icon-base.png over an
/// icon-mask.png-masked stack of two shine stripes that drive across and then pause.
internal sealed class ShineIcon : Viewbox
{
    // length of one slide-and-pause cycle
    private const double CycleSeconds = 4.4;
    // the share of the cycle spent travelling
    private const double TravelShare = 0.45;
    /// <summary>
    /// Offsets are in the 256-unit icon space, applied before the 30° tilt.
    /// </summary>
    private const double From = -200, To = 200;

    private readonly TranslateTransform _shift = new(From, 0);
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(16) };
    private readonly Stopwatch _clock = new();

    public ShineIcon(double size)
    {
        Width = Height = size;
        Stretch = Stretch.Uniform;

        var icon = new Canvas { Width = 256, Height = 256 };
        icon.Children.Add(new Image { Source = Load("icon-base.png"), Width = 256, Height = 256 });

        // The shift sits inside the rotated canvas, so the X translation runs along the tilted
        // axis and the stripes cross diagonally.
        var shift = new Canvas { Width = 256, Height = 256, RenderTransform = _shift };
        shift.Children.Add(Stripe(x: 58, width: 140, MainStripe()));
        shift.Children.Add(Stripe(x: 206, width: 26, SecondStripe()));

        var tilt = new Canvas
        {
            Width = 256,
            Height = 256,
            RenderTransform = new RotateTransform(30),
            RenderTransformOrigin = RelativePoint.Center,
            Children = { shift },
        };

        // clipped to the icon's square and masked by icon-mask.png
        var frame = new Canvas { Width = 256, Height = 256, ClipToBounds = true, OpacityMask = new ImageBrush(Load("icon-mask.png")) { Stretch = Avalonia.Media.Stretch.Fill } };
        frame.Children.Add(tilt);
        icon.Children.Add(frame);

        Child = icon;

        // Position comes from elapsed time, not tick count, so late or dropped ticks never slow
        // the cycle.
        _timer.Tick += (_, _) => _shift.X = Offset(_clock.Elapsed.TotalSeconds);
        // Each attach restarts at From. Detaching stops the timer, so no ticks run while
        // off-screen.
        AttachedToVisualTree += (_, _) => { _clock.Restart(); _timer.Start(); };
        DetachedFromVisualTree += (_, _) => { _timer.Stop(); _clock.Stop(); };
    }

    /// The stripes' horizontal offset at a moment of the cycle: an eased slide from -200 to
    /// 200 over the travel share of the cycle, then a hold at 200 until the cycle restarts.
    internal static double Offset(double seconds)
    {
        // At 0.99 s, phase is 0.225, which is half the travel share. By the curve's symmetry
        // Ease(0.5) is 0.5, giving offset 0. Travel ends at 1.98 s and holds until 4.4 s.
        double phase = (seconds % CycleSeconds) / CycleSeconds;
        if (phase >= TravelShare) return To;
        return From + (To - From) * Ease(phase / TravelShare);
    }

    /// CSS two-point bezier with y fixed (0,1): the point on the curve whose x is the input.
    private static double Ease(double x)
    {
        static double Bezier(double s, double p1, double p2) =>
            3 * (1 - s) * (1 - s) * s * p1 + 3 * (1 - s) * s * s * p2 + s * s * s;
        // Bisection finds the parameter s whose x-component equals the input. The x-curve is
        // monotone because its control points 0.37 and 0.63 lie in [0,1].
        double lo = 0, hi = 1, mid = 0;
        for (int i = 0; i < 30; i++) // 2^-30 — beyond what a pixel sees
        {
            mid = (lo + hi) / 2;
            if (Bezier(mid, 0.37, 0.63) < x) lo = mid; else hi = mid;
        }
        // Evaluates the y-component, with controls 0 and 1, at that parameter.
        return Bezier(mid, 0, 1);
    }

    private static Rectangle Stripe(double x, double width, IBrush fill)
    {
        // It spans -160 to 416, so it overhangs the 256 square by 160 at each end.
        var stripe = new Rectangle { Width = width, Height = 576, Fill = fill };
        Canvas.SetLeft(stripe, x);
        Canvas.SetTop(stripe, -160);
        return stripe;
    }

    // linear-gradient(90deg,
    //   transparent 0%, rgba(black,.035) 14%, rgba(white,.048) 26%, .19 36%, .437 44%, .589 50%,
    //   .437 56%, .19 64%, .048 74%, rgba(black,.035) 86%, transparent 100%)
    private static IBrush MainStripe() => Horizontal(
        (0, 0x000000, 0), (0.14, 0x000000, 0.035), (0.26, 0xFFFFFF, 0.048), (0.36, 0xFFFFFF, 0.19),
        (0.44, 0xFFFFFF, 0.437), (0.50, 0xFFFFFF, 0.589), (0.56, 0xFFFFFF, 0.437),
        (0.64, 0xFFFFFF, 0.19), (0.74, 0xFFFFFF, 0.048), (0.86, 0x000000, 0.035), (1, 0x000000, 0));

    // linear-gradient(90deg, transparent, rgba(white,.19) 50%, transparent)
    private static IBrush SecondStripe() =>
        Horizontal((0, 0xFFFFFF, 0), (0.50, 0xFFFFFF, 0.19), (1, 0xFFFFFF, 0));

    private static IBrush Horizontal(params (double At, uint Rgb, double Alpha)[] stops)
    {
        var brush = new LinearGradientBrush { StartPoint = new(0, 0.5, RelativeUnit.Relative), EndPoint = new(1, 0.5, RelativeUnit.Relative) };
        foreach (var (at, rgb, alpha) in stops)
            brush.GradientStops.Add(new GradientStop(
                Color.FromArgb((byte)Math.Round(alpha * 255), (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb), at));
        return brush;
    }

    private static Bitmap Load(string name)
        => new(AssetLoader.Open(new Uri($"avares://cyroto-tray/Assets/Splash/{name}")));
}
