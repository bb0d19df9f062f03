using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace CyroTo.Tray.Ui;

/// <summary>
/// Hand-drawn SVGs from Assets/Icons, drawn live into a Canvas instead of going through an SVG
/// renderer. Path data only. The glyphs are little outlines, so Create() takes the stroke brush and
/// nothing else is baked in.
/// </summary>
internal static class Icons
{
    private static readonly XNamespace Svg = "http://www.w3.org/2000/svg";
    /// <summary>
    /// Keyed by icon name and guarded by locking on the dictionary itself. Each SVG is parsed once
    /// and never evicted.
    /// </summary>
    private static readonly Dictionary<string, (string[] D, double Stroke)> Cache = new();

    /// <summary>An icon in a size×size box with <paramref name="stroke"/> as its outline.</summary>
    public static Control Create(string name, double size, IBrush stroke)
    {
        (string[] data, double strokeWidth) = Load(name);
        // The canvas is fixed at 24 units because path coordinates are taken to be in a 24×24
        // space; the SVG's own viewBox is not read.
        var canvas = new Canvas { Width = 24, Height = 24 };
        foreach (string d in data)
        {
            canvas.Children.Add(new Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse(d),
                Stroke = stroke,
                StrokeThickness = strokeWidth,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round,
            });
        }

        // Viewbox scales the 24-unit canvas down to the asked size preserving proportion.
        return new Viewbox
        {
            Width = size,
            Height = size,
            Child = canvas,
            FlowDirection = FlowDirection.LeftToRight,
        };
    }

    /// <summary>The icon as a size×size bitmap (size*<paramref name="scale"/> physical pixels).</summary>
    public static Bitmap Render(string name, Color color, double size, double scale)
    {
        Control control = Create(name, size, new SolidColorBrush(color));
        // A control outside any visual tree must be measured and arranged before it can render.
        control.Measure(new Size(size, size));
        control.Arrange(new Rect(0, 0, size, size));

        // For example, size 16 at scale 1.5 gives 24 px at 144 DPI.
        int px = (int)Math.Ceiling(size * scale);
        var target = new RenderTargetBitmap(new PixelSize(px, px), new Vector(96 * scale, 96 * scale));
        target.Render(control);
        return target;
    }

    private static (string[] D, double Stroke) Load(string name)
    {
        lock (Cache)
        {
            if (Cache.TryGetValue(name, out var found))
            {
                return found;
            }

            using Stream stream = AssetLoader.Open(new Uri("avares://cyroto-tray/Assets/Icons/" + name + ".svg"))!;
            XElement svg = XDocument.Load(stream).Root!;
            string[] data = svg.Descendants(Svg + "path")
                .Select(p => (string?)p.Attribute("d"))
                .Where(d => !string.IsNullOrWhiteSpace(d))
                .Select(d => d!)
                .ToArray();
            // Only the root's stroke-width is read, in invariant culture; a missing or unparsable
            // value becomes 1.8.
            double stroke = double.TryParse((string?)svg.Attribute("stroke-width"), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? parsed : 1.8;
            // An SVG with no usable paths is still cached and draws as an empty box.
            return Cache[name] = (data, stroke);
        }
    }
}
