using System.Buffers.Binary;
using System.Text.Json.Serialization;

namespace Wellabex.Restro.Core;

/// <summary>One thermal roll on a graphics printer as flat packed bits — most significant
/// first, set bit is ink — the exact layout the wire wants.</summary>
public sealed class Dots
{
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required byte[] Rows { get; init; }
    /// <summary>
    /// Width is expected to be a multiple of 8; leftover pixels would be dropped.
    /// </summary>
    public int RowBytes => Width >> 3;

    public bool Ink(int x, int y) => (Rows[y * RowBytes + (x >> 3)] & (0x80 >> (x & 7))) != 0;
}

/// Bytes to a receipt printer: the receipt as an image or as the printer's own text, framed
/// for how the printer takes it. The framing lives here and the bytes go where the caller chooses.
public static class EscPos
{
    private const byte ESC = 0x1B, GS = 0x1D;

    /// The most rows sent in one graphics command; a taller image goes as several.
    public const int Band = 255;

    public static int DotsOf(int paperMm, int overrideDots = 0)
        => overrideDots is >= 200 and <= 1200 ? overrideDots / 8 * 8 : paperMm == 58 ? 384 : 576;

    /// A pixel is ink when its luminance falls below the threshold, and transparent is white.
    public static Dots BitsOf(System.ReadOnlySpan<byte> bgra, int width, int height, int stride, int threshold = 165)
    {
        // Each row must pack into whole bytes for the raster command.
        if (width % 8 != 0) throw new System.ArgumentException("A roll is a whole number of bytes across.", nameof(width));
        var rowBytes = width >> 3;
        var rows = new byte[rowBytes * height];
        for (var y = 0; y < height; y++)
        {
            var src = y * stride;
            var dst = y * rowBytes;
            for (var x = 0; x < width; x++)
            {
                var i = src + x * 4;
                double b = bgra[i], g = bgra[i + 1], r = bgra[i + 2], a = bgra[i + 3] / 255.0;
                // Alpha blends towards white, so a fully transparent pixel reads as 255 and never
                // inks.
                var luma = 0.299 * r + 0.587 * g + 0.114 * b + 255 * (1 - a);
                if (luma < threshold) rows[dst + (x >> 3)] |= (byte)(0x80 >> (x & 7));
            }
        }
        return new Dots { Width = width, Height = height, Rows = rows };
    }

    /// Keep the content with a little air below it and no more than that.
    public static Dots Trim(Dots d, int keep = 8)
    {
        var rb = d.RowBytes;
        var bottom = d.Height - 1;
        while (bottom >= 0)
        {
            var ink = false;
            for (var i = 0; i < rb; i++) if (d.Rows[bottom * rb + i] != 0) { ink = true; break; }
            if (ink) break;
            bottom--;
        }
        // Keeps at least one row even on a blank image, and never grows past the original height.
        var h = Math.Min(d.Height, Math.Max(1, bottom + 1 + keep));
        return new Dots { Width = d.Width, Height = h, Rows = [.. d.Rows.AsSpan(0, rb * h)] };
    }

    public static byte[] Commands(Dots bmp, int copies = 1, int feed = 3, bool cut = true, bool drawer = false,
        string command = "gsv0", int band = Band)
    {
        var @out = new List<byte>(bmp.RowBytes * bmp.Height * Math.Max(1, copies) + 64);
        // Copies are clamped to 1–9; the drawer pulse goes only with the first copy, so the drawer
        // opens once.
        var n = Math.Clamp(copies, 1, 9);
        for (var c = 0; c < n; c++)
        {
            @out.AddRange([ESC, (byte)'@']);
            // Drawer kick on pin 0 with on and off times of 25 and 250 units.
            if (drawer && c == 0) @out.AddRange([ESC, (byte)'p', 0, 25, 250]);
            @out.AddRange([ESC, (byte)'a', 0]);
            Image(@out, bmp, command, band);
            Foot(@out, feed, cut);
        }
        return [.. @out];
    }

    /// Feed the paper past the cutter, then cut.
    private static void Foot(List<byte> o, int feed, bool cut)
    {
        // Feed is clamped to 0–20 lines and fits in a single byte.
        if (Math.Clamp(feed, 0, 20) is var f && f > 0) o.AddRange([ESC, (byte)'d', (byte)f]);
        // Partial cut after feeding 0 more lines.
        if (cut) o.AddRange([GS, (byte)'V', 66, 0]);
    }

    /// <param name="command"><c>gsv0</c> — raster bit image in bands of rows;
    /// <c>escstar</c> — 24-dot column graphics for printers without raster support.</param>
    public static void Image(List<byte> o, Dots bmp, string command = "gsv0", int band = Band)
    {
        if (command == "escstar") { EscStar(o, bmp); return; }

        var rb = bmp.RowBytes;
        // The band height is held between 24 and 255 rows, so it fits the low byte of the row
        // count.
        var max = Math.Clamp(band, 24, Band);
        for (var y = 0; y < bmp.Height;)
        {
            var n = Math.Min(max, bmp.Height - y);
            // Width in bytes and row count go as little-endian 16-bit values, and the last band
            // may be shorter.
            o.AddRange([GS, (byte)'v', 0x30, 0, (byte)(rb & 0xFF), (byte)(rb >> 8), (byte)(n & 0xFF), (byte)(n >> 8)]);
            o.AddRange(bmp.Rows.AsSpan(y * rb, n * rb));
            y += max;
        }
    }

    /// Twenty-four rows a line, each column sent as three bytes, with the line spacing set to
    /// twenty-four dots so the lines meet.
    private static void EscStar(List<byte> o, Dots bmp)
    {
        var w = bmp.Width;
        // Sets the line spacing to 24 dots so the 24-dot strips touch with no gap.
        o.AddRange([ESC, (byte)'a', 0, ESC, (byte)'3', 24]);
        for (var y = 0; y < bmp.Height; y += 24)
        {
            // Mode 33 is 24-dot double density, and the column count is sent as a little-endian
            // 16-bit value.
            o.AddRange([ESC, (byte)'*', 33, (byte)(w & 0xFF), (byte)(w >> 8)]);
            for (var x = 0; x < w; x++)
                for (var k = 0; k < 3; k++)
                {
                    byte col = 0;
                    for (var j = 0; j < 8; j++)
                    {
                        var py = y + k * 8 + j;
                        // Rows past the bottom print as white padding in the last strip.
                        if (py < bmp.Height && bmp.Ink(x, py)) col |= (byte)(0x80 >> j);
                    }
                    o.Add(col);
                }
            o.Add(0x0A);
        }
        // Restores the default line spacing for any text that follows.
        o.AddRange([ESC, (byte)'2']);
    }

    /// <summary>A receipt in the printer's own text. The page's images are painted by the caller
    /// and sent as graphics between the text lines.</summary>
    public static byte[] TextJob(IReadOnlyList<TLine> lines, System.Func<Receipt.Block, Dots> paint, int copies = 1, int feed = 3,
        bool cut = true, bool drawer = false, string command = "gsv0")
    {
        // Every image is painted once and reused across all copies.
        var dots = lines.Select(l => l.Pic is null ? null : paint(l.Pic)).ToList();
        var @out = new List<byte>();
        var n = Math.Clamp(copies, 1, 9);
        for (var c = 0; c < n; c++)
        {
            @out.AddRange([ESC, (byte)'@']);
            if (drawer && c == 0) @out.AddRange([ESC, (byte)'p', 0, 25, 250]);
            var reset = false;
            for (var i = 0; i < lines.Count; i++)
            {
                var bmp = dots[i];
                if (bmp is not null)
                {
                    // Text styling is cleared before an image, but only if a text line changed it.
                    if (reset) @out.AddRange([GS, (byte)'!', 0, ESC, (byte)'E', 0, ESC, (byte)'a', 0]);
                    reset = false;
                    Image(@out, bmp, command);
                    continue;
                }

                var l = lines[i];
                @out.AddRange([ESC, (byte)'a', (byte)(l.Align == Receipt.Align.Center ? 1 : l.Align == Receipt.Align.Right ? 2 : 0)]);
                @out.AddRange([ESC, (byte)'E', (byte)(l.Bold ? 1 : 0)]);
                @out.AddRange([GS, (byte)'!', (byte)(l.Size == Receipt.Size.Big ? 0x11 : l.Size == Receipt.Size.Tall ? 0x01 : 0x00)]);
                // Text is sent as ASCII, so anything outside ASCII, the rupee sign included,
                // prints as '?'.
                @out.AddRange(System.Text.Encoding.ASCII.GetBytes(l.Text));
                @out.Add(0x0A);
                reset = true;
            }
            // Each copy ends with normal size, no bold and left alignment.
            @out.AddRange([GS, (byte)'!', 0, ESC, (byte)'E', 0, ESC, (byte)'a', 0]);
            Foot(@out, feed, cut);
        }
        return [.. @out];
    }

    /// The cash drawer alone, as its own printer job.
    public static byte[] Drawer() => [ESC, (byte)'@', ESC, (byte)'p', 0, 25, 250];
}
