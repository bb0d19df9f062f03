using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace CyroTo.Tray.Ui;

/// <summary>
/// Little flag bitmaps for the language menu, from Assets/Flags, each named after its language
/// code. A code without an art gets no flag. The flags keep a 4:3 frame with slightly rounded corners.
/// </summary>
internal static class Flags
{
    /// <summary>The cache. Bitmaps are immutable, so one per flag serves every menu build.</summary>
    private static readonly Dictionary<string, Bitmap?> Cache = new(StringComparer.Ordinal);

    /// <summary>
    /// A <paramref name="width"/>-wide flag for <paramref name="code"/> or <c>null</c> when there's
    /// no art, vertically centered in its row.
    /// </summary>
    public static Control? Create(string code, double width = 20)
    {
        // Both missing art and unknown codes come back as null here, so the caller simply leaves
        // the flag out.
        Bitmap? bitmap = Load(code);
        if (bitmap is null)
        {
            return null;
        }

        var image = new Image { Source = bitmap, Stretch = Stretch.UniformToFill };
        RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);

        // Height follows the 4:3 frame, rounded to whole pixels: a width of 20 gives 15, and 26
        // gives 19.5, which rounds to 20.
        var frame = new Border
        {
            Width = width,
            Height = Math.Round(width * 3 / 4),
            CornerRadius = new CornerRadius(3),
            ClipToBounds = true,
            BorderBrush = Palette.Tint(Palette.Gray, 85),
            BorderThickness = new Thickness(0.5),
            Child = image,
            FlowDirection = FlowDirection.LeftToRight,
            VerticalAlignment = VerticalAlignment.Center,
        };
        return frame;
    }

    private static Bitmap? Load(string code)
    {
        // The lookup, load and insert all sit under one lock, so each flag is decoded at most
        // once.
        lock (Cache)
        {
            if (Cache.TryGetValue(code, out Bitmap? found))
            {
                return found;
            }

            Bitmap? bitmap = null;
            var uri = new Uri("avares://cyroto-tray/Assets/Flags/" + code + ".png");
            if (AssetLoader.Exists(uri, null))
            {
                using System.IO.Stream stream = AssetLoader.Open(uri, null);
                bitmap = new Bitmap(stream);
            }

            // A null result is cached as well, so a code without art isn't probed again on later
            // menu builds.
            return Cache[code] = bitmap;
        }
    }
}
