using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Wellabex.Restro.Desktop.Services;

/// <summary>Shrink a photo before it is sent. Whatever is picked, it ends
/// up no bigger than 450 KB and rotated correctly, so the page and the
/// phone app never have to work that out.</summary>
internal static class Photos
{
    private const int Side = 1080;   // longest edge, enough for a square crop
    // The API caps a photo at 600 KB once it is turned back into text, and the
    // text is a third bigger, so the picture itself must stay at 450 KB or
    // under; larger and a busy photo is refused at the door.
    private const int Limit = 460800;

    /// <summary>Re-draws the picture smaller and with its rotation taken
    /// into account, so every photo is the same way up.</summary>
    public static byte[] Shrink(string path)
    {
        BitmapFrame frame;
        // OnLoad reads the whole image before the stream closes at the end of the using block.
        using (var stream = File.OpenRead(path))
            frame = BitmapFrame.Create(stream, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
        return Shrink(frame, Turn(frame));
    }

    /// <summary>The picture, already open, re-drawn smaller and with its
    /// rotation applied. Taking it separately is what lets a draft photo that
    /// was rotated be turned back upright.</summary>
    internal static byte[] Shrink(BitmapSource src, int turn = 0)
    {
        double w = src.PixelWidth, h = src.PixelHeight;
        if (w < 1 || h < 1) throw new InvalidOperationException("That photo could not be read.");
        // A quarter turn swaps width and height, so the output box is sized from the upright
        // shape, not the stored one.
        bool swapped = turn == 90 || turn == 270;
        double ow = swapped ? h : w, oh = swapped ? w : h; // size once it is the way up
        int side = Side;
        // Each pass tries a smaller edge, 80% of the last one, truncated: 1080, 864, 691, 552,
        // 441, 352. The next value, 281, ends the loop, so at most six sizes are tried, each at
        // six quality levels.
        for (; side >= 320; side = (int)(side * 0.8))
        {
            // The factor is capped at 1, so a small photo is never enlarged. For example, a
            // 4000x3000 photo at side 1080 gives f = 0.27 and an output of 1080x810.
            double f = Math.Min(1.0, side / Math.Max(ow, oh));
            int tw = Math.Max(1, (int)Math.Round(ow * f)), th = Math.Max(1, (int)Math.Round(oh * f));
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                // A picture with a see-through part would come out with black (a
                // transparent GIF) or Windows behind it (a transparent PNG). A
                // menu photo is a photo of food, so it is always put on white.
                dc.DrawRectangle(Brushes.White, null, new System.Windows.Rect(0, 0, tw, th));
                // Move to the centre first and then rotate, so the picture turns about its middle
                // and stays inside the target. In the other order it would spin off the canvas.
                dc.PushTransform(new TranslateTransform(tw / 2.0, th / 2.0));
                dc.PushTransform(new RotateTransform(turn));
                // The image is drawn at its stored shape before the rotation is applied. That is
                // why the box swaps back here.
                double dw = swapped ? th : tw, dh = swapped ? tw : th;
                dc.DrawImage(src, new System.Windows.Rect(-dw / 2, -dh / 2, dw, dh));
                dc.Pop(); dc.Pop();
            }
            // At 96 DPI, one drawing unit is one pixel, so the rectangles above map exactly onto
            // tw by th pixels.
            var bmp = new RenderTargetBitmap(tw, th, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(dv);
            // Step the level down until the file is small enough. 48 is far below
            // the level a menu looks wrong at, so a photo that will not fit by then
            // is simply too detailed, and that is said plainly rather than the
            // request being thrown away by a server that cannot be blamed for it.
            foreach (int q in new[] { 88, 80, 72, 64, 56, 48 })
            {
                var enc = new JpegBitmapEncoder { QualityLevel = q };
                enc.Frames.Add(BitmapFrame.Create(bmp));
                using var ms = new MemoryStream();
                enc.Save(ms);
                if (ms.Length <= Limit) return ms.ToArray();
            }
        }
        throw new InvalidOperationException("That photo could not be made small enough.");
    }

    /// <summary>How far the camera had it turned, from the picture's own
    /// notes, so the upright version is not left lying on its side.</summary>
    private static int Turn(BitmapFrame f)
    {
        // Unreadable or odd metadata is treated as "already upright" rather than failing the
        // upload.
        try
        {
            if (f.Metadata is BitmapMetadata m && m.ContainsQuery("/app1/ifd/{ushort=274}"))
            {
                object v = m.GetQuery("/app1/ifd/{ushort=274}");
                if (v is ushort o)
                {
                    // These are the EXIF orientation values for plain rotations. Mirrored values
                    // and anything unknown fall back to no turn.
                    return o switch { 3 => 180, 6 => 90, 8 => 270, _ => 0 };
                }
            }
        }
        catch { }
        return 0;
    }

    /// <summary>A picture that arrived as bytes rather than a file, for the
    /// copies kept in hand while an operation completes.</summary>
    public static ImageSource From(byte[] bytes, int width = 0)
    {
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            img.CacheOption = BitmapCacheOption.OnLoad;
            if (width > 0) img.DecodePixelWidth = width;
            img.StreamSource = new MemoryStream(bytes);
            img.EndInit();
            // Frozen so it can be handed between threads and shared by several lists.
            img.Freeze();
            return img;
        }
        catch { return null; }
    }

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, ImageSource>
        Seen = new();

    /// <summary>The picture behind an entry. Kept by address once it has been
    /// loaded, because the list is drawn again on every tap, and each tap
    /// would otherwise fetch the same file off the network again.</summary>
    public static ImageSource Of(string path, int width)
    {
        // An empty path has no picture, and null makes the entry fall back to its text.
        if (string.IsNullOrWhiteSpace(path)) return null;
        bool shipped = path.StartsWith("pack://", StringComparison.Ordinal);
        // This returns before caching, so demo entries never fill the cache.
        if (Hub.Demo && !shipped) return null;   // a sample entry; it keeps its text
        // A picture that ships with the app is addressed as one, not under the
        // address of the operation, so it is taken before that address is
        // needed; everything else is still a file at the back door.
        string link = shipped ? path : Hub.I.Url(path);
        // The decode width is part of the key because the same address at another width is a
        // different bitmap.
        string key = link + "@" + width;
        if (Seen.TryGetValue(key, out var hit)) return hit;
        try
        {
            // Read ONCE into memory, so the shown picture does not depend on
            // the address still answering later.
            var img = new BitmapImage();
            img.BeginInit();
            img.UriSource = new Uri(link);
            img.DecodePixelWidth = width;
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            img.EndInit();
            Seen[key] = img;
            return img;
        }
        catch { return null; }
    }
}
