using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Wellabex.Restro.Core;
using QRCoder;
using R = Wellabex.Restro.Core.Receipt;

namespace Wellabex.Restro.Desktop;

/// The receipt, painted once with the real font metrics and handed on as a raster,
/// so what the client sees is the paper. Trim keeps the slip from running off its
/// own end.
///
///   Every brush and pen here is frozen.
internal static class SlipPainter
{
    // A slip is printed white; this is the slip on paper, at the size a till reads.
    static readonly FontFamily Face = new("Segoe UI");
    static readonly Typeface Plain = new(Face, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
    static readonly Typeface Strong = new(Face, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
    static readonly Typeface Soft = new(Face, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    static readonly Brush Ink = Frozen(Brushes.Black);
    static readonly Brush Grey = Frozen(new SolidColorBrush(Color.FromRgb(85, 85, 85)));
    static readonly Pen Dash = FrozenPen();
    // The text path's face: fixed advance, so the preview reads as a column table.
    static readonly Typeface Mono = new(new FontFamily("Consolas"),
        FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    static readonly Typeface MonoBold = new(new FontFamily("Consolas"),
        FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

    static Brush Frozen(Brush b) { if (b.CanFreeze && !b.IsFrozen) b.Freeze(); return b; }
    static Pen FrozenPen() { var p = new Pen(Brushes.Black, 2) { DashStyle = new DashStyle(new[] { 3.5, 2.5 }, 0) }; p.Freeze(); return p; }

    public static (BitmapSource picture, Dots dots) Paint(IReadOnlyList<R.Block> blocks, int dots, double scale = 1)
    {
        var raster = new Raster(dots, scale);
        // Layout runs twice: this pass with no context only measures, so the bitmap can be sized
        // before anything is drawn. Both passes must see the same blocks, or the drawing is cut
        // off or leaves white below it.
        var height = Math.Max(1, raster.Run(blocks, null));
        var drawing = new DrawingVisual();
        using (var dc = drawing.RenderOpen())
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, dots, height));
            raster.Run(blocks, dc);
        }
        var target = new RenderTargetBitmap(dots, height, 96, 96, PixelFormats.Pbgra32);
        target.Render(drawing);
        target.Freeze();
        var stride = dots * 4;
        var bgra = new byte[stride * height];
        target.CopyPixels(bgra, stride, 0);
        // 165 is the grey threshold on the 0 to 255 scale: pixels darker than it become printed
        // dots, so the Grey text (85) prints and near-white does not.
        var bits = EscPos.BitsOf(bgra, dots, height, stride, 165);
        // The preview keeps the full painted picture; only the dots sent to the printer are
        // trimmed.
        return (target, EscPos.Trim(bits, 8));
    }
    // Where each block ends, and the height of the whole slip.
    public static (int height, List<double> ends) Measure(IReadOnlyList<R.Block> blocks, int dots, double scale = 1)
    {
        var ends = new List<double>();
        return (new Raster(dots, scale).Run(blocks, null, ends), ends);
    }
    // The receipt body, drawn straight into the given context.
    public static void Draw(DrawingContext dc, IReadOnlyList<R.Block> blocks, int dots, double scale = 1)
        => new Raster(dots, scale).Run(blocks, dc);
    /// The text path's preview: each line in Consolas, sized to the column count,
    /// and picture lines drawn as they are painted.
    public static BitmapSource PaintText(IReadOnlyList<TLine> lines, int cols, int dots)
    {
        // One Consolas advance at these columns, and the em size that gives it.
        var charW = dots / (double)Math.Max(1, cols);
        // 0.56 is the Consolas advance as a share of its em, so the em size gives exactly cols
        // characters across the width.
        var em = charW / 0.56;
        var pics = lines.Select(l => l.Pic is null ? null : Paint([l.Pic], dots).picture).ToList();
        // A line's height is either its picture's height or the em times a factor; double-height
        // sizes take about twice a normal line.
        var lineHeights = lines.Select((l, i) => pics[i]?.PixelHeight ?? em * (l.Size is R.Size.Tall or R.Size.Big ? 2.1 : 1.15)).ToList();
        var height = Math.Max(1, (int)Math.Ceiling(lineHeights.Sum() + 20));
        var drawing = new DrawingVisual();
        using (var dc = drawing.RenderOpen())
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, dots, height));
            var y = 6d;
            for (var i = 0; i < lines.Count; i++)
            {
                var l = lines[i];
                // A picture line carries its own raster: print what is printed.
                if (pics[i] is { } pic) { dc.DrawImage(pic, new Rect(0, y, pic.PixelWidth, pic.PixelHeight)); y += lineHeights[i]; continue; }
                if (l.Text.Length > 0)
                {
                    var sx = l.Size == R.Size.Big ? 2.0 : 1;
                    var sy = l.Size is R.Size.Tall or R.Size.Big ? 2.0 : 1;
                    var text = new FormattedText(l.Text, CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight, l.Bold ? MonoBold : Mono, em, Ink, 1);
                    // Align from the widened width, as the printer drew it.
                    var w = text.WidthIncludingTrailingWhitespace * sx;
                    var x = l.Align switch { R.Align.Center => (dots - w) / 2, R.Align.Right => dots - w, _ => 0.0 };
                    // The text is scaled from its own origin and placed by its bottom, so widened
                    // text sits on the line's baseline. Negative x is clamped so overlong lines
                    // start at the left edge.
                    dc.PushTransform(new MatrixTransform(sx, 0, 0, sy, Math.Max(0, x), y + lineHeights[i] - text.Height * sy));
                    dc.DrawText(text, new Point(0, 0));
                    dc.Pop();
                }
                y += lineHeights[i];
            }
        }
        var target = new RenderTargetBitmap(dots, height, 96, 96, PixelFormats.Pbgra32);
        target.Render(drawing);
        target.Freeze();
        return target;
    }
    public static void DrawQr(DrawingContext dc, string text, double x0, double y0, int side)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        var m = data.ModuleMatrix;
        var n = m.Count;
        // Whole pixels per module, the code centred in its white square.
        var q = Math.Max(1.0, Math.Floor(side / (double)n));
        // Leftover pixels are split as a margin. For side 200 and 25 modules, q is 8 and o is 0;
        // for 29 modules, q is 6 and o is 13.
        var o = Math.Floor((side - q * n) / 2);
        dc.DrawRectangle(Brushes.White, null, new Rect(x0, y0, side, side));
        for (var r = 0; r < n; r++)
            for (var c = 0; c < n; c++)
                if (m[r][c]) dc.DrawRectangle(Ink, null, new Rect(x0 + o + c * q, y0 + o + r * q, q, q));
    }
    /// The QR code alone, as a frozen picture of side by side pixels.
    public static BitmapSource QrPicture(string text, int side)
    {
        var drawing = new DrawingVisual();
        using (var dc = drawing.RenderOpen()) DrawQr(dc, text, 0, 0, side);
        var target = new RenderTargetBitmap(side, side, 96, 96, PixelFormats.Pbgra32);
        target.Render(drawing);
        target.Freeze();
        return target;
    }
    // The logo as grey ink: transparent pixels go white, and the curve darkens the
    // rest for a thermal head.
    static BitmapSource? Inked(byte[] bytes, int dots)
    {
        try
        {
            var image = new BitmapImage();
            using (var stream = new MemoryStream(bytes))
            {
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
            }
            // The logo fits within 46% of the slip's width and a fixed height, whichever is
            // tighter. For a 576-dot slip and a 600x300 image, width gives 0.44 and height gives
            // 0.5, so the result is 264x132.
            var fit = Math.Min(dots * 0.46 / image.PixelWidth, (dots <= 400 ? 120.0 : 150) / image.PixelHeight);
            var tw = Math.Max(1, (int)(image.PixelWidth * fit));
            var th = Math.Max(1, (int)(image.PixelHeight * fit));
            var converted = new FormatConvertedBitmap(image, PixelFormats.Pbgra32, null, 0);
            var resized = new TransformedBitmap(converted, new ScaleTransform((double)tw / image.PixelWidth, (double)th / image.PixelHeight));
            var pixels = new FormatConvertedBitmap(resized, PixelFormats.Pbgra32, null, 0);
            // The read-back size comes from the converted bitmap, not the computed one, so the
            // buffer and stride match what CopyPixels actually returns.
            tw = pixels.PixelWidth; th = pixels.PixelHeight;
            var bgra = new byte[tw * th * 4];
            pixels.CopyPixels(bgra, tw * 4, 0);
            var grey = new byte[tw * th];
            for (var i = 0; i < tw * th; i++)
            {
                double b = bgra[i * 4], g = bgra[i * 4 + 1], r = bgra[i * 4 + 2], a = bgra[i * 4 + 3] / 255d;
                // Premultiplied pixels: adding 255*(1-a) lays the colour over white, so a fully
                // transparent pixel reads as 255.
                var luma = 0.299 * r + 0.587 * g + 0.114 * b + 255 * (1 - a);
                // An exponent above 1 darkens mid-greys, so 128 falls to about 74, while pure
                // white and pure black stay where they are.
                grey[i] = (byte)Math.Clamp(255 * Math.Pow(luma / 255, 1.8), 0, 255);
            }
            var ink = BitmapSource.Create(tw, th, 96, 96, PixelFormats.Gray8, null, grey, tw);
            ink.Freeze();
            return ink;
        }
        catch (Exception e)
        {
            Log.Write("logo not drawn", e);
            return null;
        }
    }

    /// Lays the blocks out in pixels, and draws them when given a context.
    sealed class Raster
    {
        int wi;
        readonly double pad;
        readonly double @base;
        readonly double room;

        public Raster(int w, double scale = 1)
        {
            wi = w;
            pad = 6;
            // Narrow slips of 400 dots or fewer use a smaller base size; every spacing in Run is a
            // multiple of @base.
            @base = (wi <= 400 ? 21 : 24) * scale;
            // The usable width keeps the 6-dot pad on both sides.
            room = wi - 12;
        }
        // The same gradations the thermal path prints, on the page's own points.
        double SizeOf(R.Size s) => @base * (s == R.Size.Big ? 1.65 : s == R.Size.Tall ? 1.32 : 1);
        static double LineH(double size) => size * 1.22;
        static FormattedText Ft(string t, double size, bool bold, bool muted) => new(
            t, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            bold ? Strong : muted ? Soft : Plain, size, muted ? Grey : Ink, 1);
        static double W(string t, double size, bool bold, bool muted)
            => Ft(t, size, bold, muted).WidthIncludingTrailingWhitespace;
        // Broken where the words are; a word wider than the line is cut where it fits.
        static List<string> Wrap(string text, double size, bool bold, bool muted, double width)
        {
            var lines = new List<string>();
            // Empty text still takes one blank line, so an empty Line block adds its height.
            if (string.IsNullOrEmpty(text)) { lines.Add(""); return lines; }
            var line = "";
            // Splitting on single spaces keeps empty words from runs of spaces; these can add
            // spaces at a line's start or end.
            foreach (var word in text.Split(' ' , StringSplitOptions.None))
            {
                var candidate = line.Length == 0 ? word : line + " " + word;
                if (W(candidate, size, bold, muted) <= width) { line = candidate; continue; }
                if (line.Length > 0) lines.Add(line);
                var rest = word;
                // A word is cut by trimming one character at a time from its end until it fits. A
                // single character always stays, even if it is wider than the line.
                while (rest.Length > 1 && W(rest, size, bold, muted) > width)
                {
                    var n = rest.Length;
                    while (n > 1 && W(rest[..n], size, bold, muted) > width) n--;
                    lines.Add(rest[..n]);
                    rest = rest[n..];
                }
                // The last piece of a cut word starts the next line, so following words can join
                // it.
                line = rest;
            }
            if (line.Length > 0) lines.Add(line);
            return lines;
        }
        static void Text(DrawingContext? dc, string t, double x, double top, double size, bool bold, bool muted)
        {
            // The measure pass only counts height, so Text draws nothing without a context.
            if (dc is null || t.Length == 0) return;
            var f = Ft(t, size, bold, muted);
            dc.DrawText(f, new Point(x, top + (LineH(size) - f.Height) / 2));
        }
        // Lays out every block, drawing it when a context is given, and records
        // where each block ends.
        public int Run(IReadOnlyList<R.Block> blocks, DrawingContext? dc, List<double>? ends = null)
        {
            double y = 4;
            foreach (var block in blocks)
            {
                switch (block)
                {
                    case R.Line line:
                        {
                            var size = SizeOf(line.Size);
                            foreach (var t in Wrap(line.Text, size, line.Bold, line.Muted, room))
                            {
                                var w = W(t, size, line.Bold, line.Muted);
                                var x = line.Align switch
                                {
                                    R.Align.Center => pad + (room - w) / 2,
                                    R.Align.Right => pad + room - w,
                                    _ => pad,
                                };
                                Text(dc, t, x, y, size, line.Bold, line.Muted);
                                y += LineH(size);
                            }
                            break;
                        }

                    case R.Pair pair:
                        {
                            var size = SizeOf(pair.Size);
                            // The figure is laid out once and the left wraps into
                            // what it leaves.
                            var right = W(pair.Right, size, pair.Bold, pair.Muted);
                            // The left side gets at least 35% of the room, so a very wide figure
                            // can overlap the left text rather than squeezing it to nothing.
                            var lx = Wrap(pair.Left, size, pair.Bold, pair.Muted, Math.Max(room * 0.35, room - right - @base));
                            for (var i = 0; i < lx.Count; i++, y += LineH(size))
                            {
                                Text(dc, lx[i], pad, y, size, pair.Bold, pair.Muted);
                                // The figure sits on the first line only; any extra left lines run
                                // under it.
                                if (i == 0) Text(dc, pair.Right, pad + room - right, y, size, pair.Bold, pair.Muted);
                            }

                            break;
                        }

                    case R.Item item:
                        {
                            var size = @base;
                            // The name takes the lines it takes; the note is
                            // secondary (lighter, a step smaller); the calculation
                            // and the amount share the last line.
                            foreach (var t in Wrap(item.Name, size, true, false, room))
                            {
                                Text(dc, t, pad, y, size, true, false);
                                y += LineH(size);
                            }
                            if (!string.IsNullOrWhiteSpace(item.Extra))
                            {
                                var small = size * 0.9;
                                // The note is indented by 0.6 of the base size and wraps in room
                                // minus a full base size, so it stays clear of the right edge.
                                foreach (var n in Wrap(item.Extra, small, false, true, room - @base))
                                {
                                    Text(dc, n, pad + @base * 0.6, y, small, false, true);
                                    y += LineH(small);
                                }
                            }
                            Text(dc, item.Calc, pad + @base * 0.6, y, size, false, false);
                            Text(dc, item.Amount, pad + room - W(item.Amount, size, true, false), y, size, true, false);
                            // A quarter of the base size separates consecutive items.
                            y += LineH(size) + @base * 0.25;
                            break;
                        }

                    case R.Cols cols:
                        {
                            var size = @base * 0.9;
                            var weights = cols.Weights.Sum();
                            // The first cell from the left, the rest right-aligned
                            // in their share of the width.
                            var pos = pad;
                            for (var i = 0; i < cols.Cells.Count; i++)
                            {
                                // Weights are relative shares. With weights 2,1,1 and a room of
                                // 564, the cells are 282, 141 and 141 dots wide. All-zero weights
                                // would divide by zero.
                                var w = room * cols.Weights[i] / weights;
                                var x = i == 0 ? pos : pos + w - W(cols.Cells[i], size, cols.Bold, false);
                                Text(dc, cols.Cells[i], x, y, size, cols.Bold, false);
                                pos += w;
                            }
                            y += LineH(size);

                            break;
                        }

                    case R.Rule:
                        y += @base * 0.55;
                        // The rule sits between the two gaps, 0.55 above it and 0.45 below, so it
                        // takes one base size in total.
                        if (dc is not null) dc.DrawLine(Dash, new Point(pad, y), new Point(pad + room, y));
                        y += @base * 0.45;
                        break;

                    case R.Gap gap:
                        y += @base * gap.Lines;
                        break;

                    // When Inked returns null this case does not match and no other case does, so
                    // the block adds no height; its end is still recorded below.
                    case R.Logo logo when Inked(logo.Image, wi) is { } picture:
                        y += @base * 0.3;
                        // Inked is called again in every Run, so the measure pass and the draw
                        // pass each decode the logo.
                        if (dc is not null) dc.DrawImage(picture, new Rect((wi - picture.PixelWidth) / 2.0, y, picture.PixelWidth, picture.PixelHeight));
                        y += picture.PixelHeight + @base * 0.45;
                        break;

                    case R.Qr qr:
                        // The code takes its share of the slip's width, never more
                        // than 330 dots.
                        var side = Math.Min((int)(wi * qr.Share), 330);
                        y += @base * 0.3;
                        if (dc is not null) DrawQr(dc, qr.Text, (wi - side) / 2.0, y, side);
                        y += side + @base * 0.3;
                        break;
                }
                // Ends are the y after each block, before the final margin, and there is one end
                // per block.
                ends?.Add(y);
            }
            // The 10-dot bottom margin is part of the returned height, so the bitmap always ends
            // in white.
            return (int)Math.Ceiling(y + 10);
        }
    }
}
