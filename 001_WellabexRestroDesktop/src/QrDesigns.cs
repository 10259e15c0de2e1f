using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Wellabex.Restro.Desktop;

/// <summary>
/// Ready-to-frame QR artwork, drawn with pixel maths (no vector assets), so an
/// outlet can save one without any design tooling. Every design draws into a
/// <see cref="DrawingContext"/>, which means:
///   - a card draws itself on screen and inside a <see cref="FixedPage"/> for
///     print, from the same code (the card can never drift from the PDF), and
///   - the same call paints an off-screen <see cref="DrawingVisual"/> for the
///     PNG export, with no UI visible and no HTML dependency anywhere.
/// </summary>
internal static class QrDesigns
{
    /// <summary>A named look the owner can pick.</summary>
    public sealed record Style(string Key, string Label);

    /// <summary>A card size the owner can pick, in pixels at export.</summary>
    public sealed record Size(string Key, string Label, string Words, int W, int H, double InchesW = 0, double InchesH = 0);

    /// <summary>What a card is about: the outlet and what the guest will find.</summary>
    public sealed record Info(string Outlet, string Label, string Url, BitmapSource? Logo = null);

    /// <summary>
    /// Each key must match a case in LookOf, or that style draws as velvet.
    /// </summary>
    public static readonly IReadOnlyList<Style> Styles =
    [
        new("velvet", "Velvet"),
        new("minimal", "Minimal"),
        new("gold", "Gold frame"),
        new("bold", "Bold red"),
        new("fresh", "Fresh green"),
    ];

    /// <summary>
    /// <para>
    /// <b>Story</b> is for WhatsApp status and Instagram stories.
    /// <b>Post</b> is three by four, for posts and a frame on the counter.
    /// </para>
    /// <para>
    /// <b>Stand</b> is a <i>print size</i>, not a web size: 4 × 6 inches is
    /// what fits a 4 × 6 in acrylic stand, so it prints at its true size.
    /// </para>
    /// </summary>
    public static readonly IReadOnlyList<Size> Sizes =
    [
        new("story", "Story 9:16", "For WhatsApp status and Instagram stories.", 1080, 1920),
        new("post", "Post 3:4", "For posts, and a frame on the counter.", 1080, 1440),
        new("stand", "Stand 4 × 6 in", "Fits a 4 × 6 inch acrylic table stand: it prints at its true size.", 1200, 1800, 4, 6),
    ];

    // ---- Palette ------------------------------------------------------------
    private static readonly Color Cream = C(0xFFFBF6F2);
    private static readonly Color Velvet = C(0xFF7B1E3A); // the brand
    private static readonly Color Gold = C(0xFFC9A24D);
    private static readonly Color Ink = C(0xFF1F1418);
    private static readonly Color Red = C(0xFFAA1313);
    private static readonly Color Green = C(0xFF2E7D32);
    private static readonly Color White = Colors.White;

    private static readonly FontFamily SansFace = new("Segoe UI");
    private static readonly FontFamily SerifFace = new("Georgia");

    /// <summary>
    /// Splits a packed 0xAARRGGBB value into its four channels. The top byte is alpha, so
    /// 0x22FFFFFF is a faint white.
    /// </summary>
    private static Color C(uint argb) =>
        Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    private static Brush B(Color c)
    {
        var b = new SolidColorBrush(c);
        // Brushes and pens are frozen so they can be shared across drawings and rendered without
        // change tracking.
        b.Freeze();
        return b;
    }

    private static Pen P(Color c, double w)
    {
        var p = new Pen(B(c), w);
        p.Freeze();
        return p;
    }

    private static void Fill(DrawingContext dc, Color c, double w, double h) =>
        dc.DrawRectangle(B(c), null, new Rect(0, 0, w, h));

    private static void Circle(DrawingContext dc, Color c, double x, double y, double r) =>
        dc.DrawEllipse(B(c), null, new Point(x, y), r, r);

    private static void Diamond(DrawingContext dc, double x, double y, double d, Color c)
    {
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(new Point(x, y - d), true, true);
            ctx.LineTo(new Point(x + d, y), false, false);
            ctx.LineTo(new Point(x, y + d), false, false);
            ctx.LineTo(new Point(x - d, y), false, false);
        }
        g.Freeze();
        dc.DrawGeometry(B(c), null, g);
    }

    // ---- Looks --------------------------------------------------------------
    // Accent colours the rule under the name and the small headline.
    // Headline swaps the small headline for a large two-line one, with no rule.
    // Ornament swaps the rule for gold lines and a diamond under the name.
    private sealed record Look(
        Action<DrawingContext, double, double, double> Bg,
        Color Name, bool Serif,
        Color Accent,
        Color Card, Color? CardBorder, Color Pill, Color PillText,
        Color Foot, Color FootSoft,
        bool Headline = false,
        bool Ornament = false);

    /// <summary>
    /// Any key not listed here, including one missing from Styles, falls through to the velvet
    /// look.
    /// </summary>
    private static Look LookOf(string key) => key switch
    {
        // Minimal: white, a thin ink frame.
        "minimal" => new Look(
            Bg: (dc, w, h, _) =>
            {
                Fill(dc, White, w, h);
                var m = w * 0.045;
                dc.DrawRectangle(null, P(Ink, w * 0.008), new Rect(m, m, w - 2 * m, h - 2 * m));
            },
            Name: Ink, Serif: false, Accent: C(0xFF6B6B6B),
            Card: White, CardBorder: null, Pill: Ink, PillText: White,
            Foot: C(0xFF6B6B6B), FootSoft: C(0xFF9A9A9A)),

        // Gold frame: the brand, richer. A thin and thick gold rule with gold
        // lozenges at the corners between them.
        "gold" => new Look(
            Bg: (dc, w, h, _) =>
            {
                Fill(dc, C(0xFF24070F), w, h);
                var m = w * 0.035;
                var m2 = w * 0.058;
                dc.DrawRectangle(null, P(Gold, w * 0.007), new Rect(m, m, w - 2 * m, h - 2 * m));
                dc.DrawRectangle(null, P(Gold, w * 0.0025), new Rect(m2, m2, w - 2 * m2, h - 2 * m2));
                var dd = w * 0.018;
                var mid = (m + m2) / 2;
                // Each diamond sits midway between the outer and inner rules at every corner.
                foreach (var (x, y) in new[] { (mid, mid), (w - mid, mid), (mid, h - mid), (w - mid, h - mid) })
                    Diamond(dc, x, y, dd, Gold);
            },
            Name: Gold, Serif: true, Accent: C(0xFFE7CE8A),
            Card: Cream, CardBorder: Gold, Pill: Gold, PillText: C(0xFF24070F),
            Foot: C(0xFFE7CE8A), FootSoft: C(0xFFA8842F), Ornament: true),

        // Bold red: a red band across the top half, white below, and a red pill.
        "bold" => new Look(
            Bg: (dc, w, h, _) =>
            {
                Fill(dc, White, w, h);
                dc.DrawRectangle(B(Red), null, new Rect(0, 0, w, h * 0.5));
                // Soft white circles peeking out of the band.
                Circle(dc, C(0x22FFFFFF), w * 0.86, h * 0.08, w * 0.2);
                Circle(dc, C(0x1AFFFFFF), w * 0.1, h * 0.44, w * 0.13);
            },
            Name: White, Serif: false, Accent: White,
            Card: White, CardBorder: Red, Pill: Red, PillText: White,
            Foot: Red, FootSoft: C(0xFF9A6A6A), Headline: true),

        // Fresh green: cream with a green band meeting it in a wave.
        "fresh" => new Look(
            Bg: (dc, w, h, nameLine) =>
            {
                Fill(dc, Cream, w, h);
                // The band always reaches at least 0.02 w below the name's baseline, so the white
                // name stays on green even when a logo pushes it down.
                var band = Math.Max(h * 0.14, nameLine + w * 0.02);
                var g = new StreamGeometry();
                using (var ctx = g.Open())
                {
                    ctx.BeginFigure(new Point(0, 0), true, true);
                    ctx.LineTo(new Point(w, 0), false, false);
                    ctx.LineTo(new Point(w, band), false, false);
                    // The curve dips 0.05 h below the band at the middle, forming the wave edge.
                    ctx.QuadraticBezierTo(new Point(w * 0.5, band + h * 0.05), new Point(0, band), false, false);
                }
                g.Freeze();
                dc.DrawGeometry(B(Green), null, g);
                // Soft green circles, the one decorative thing on this card.
                Circle(dc, C(0xFFC8E6C9), w * 0.9, h * 0.93, w * 0.17);
                Circle(dc, C(0xFFDCEDC8), w * 0.06, h * 0.86, w * 0.1);
                Circle(dc, C(0xFFDCEDC8), w * 0.95, h * 0.3, w * 0.06);
            },
            Name: White, Serif: false, Accent: Green,
            Card: White, CardBorder: Green, Pill: Green, PillText: White,
            Foot: C(0xFF3E5F40), FootSoft: C(0xFF7A9A7C)),

        // Velvet (the default): the brand card, a gold band at the foot.
        _ => new Look(
            Bg: (dc, w, h, _) =>
            {
                Fill(dc, Velvet, w, h);
                dc.DrawRectangle(B(Gold), null, new Rect(0, h * 0.965, w, h * 0.035));
            },
            Name: Cream, Serif: true, Accent: Gold,
            Card: Cream, CardBorder: null, Pill: Gold, PillText: Ink,
            Foot: C(0xFFEBDCE0), FootSoft: C(0xFFC9A9B2)),
    };

    // ---- Text and maths -----------------------------------------------------
    private static Typeface Face(bool bold, bool serif) =>
        new(serif ? SerifFace : SansFace, FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);

    private static FormattedText Ft(string s, double size, Color c, bool bold, bool serif) =>
        new(
            s,
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            Face(bold, serif),
            Math.Max(1, size),
            B(c), 1.0);

    /// <summary>
    /// Width at <paramref name="size"/>, including the letter spacing
    /// <paramref name="spacing"/> (an em fraction) that tracked capitals need.
    /// </summary>
    private static double Measure(string s, double size, bool bold, bool serif, double spacing)
    {
        if (s.Length == 0) return 0;
        if (spacing <= 0) return Ft(s, size, Ink, bold, serif).WidthIncludingTrailingWhitespace;
        var w = 0.0;
        // With tracking, each character is measured on its own so the width matches the
        // character-by-character drawing in Text.
        foreach (var ch in s) w += Ft(ch.ToString(), size, Ink, bold, serif).WidthIncludingTrailingWhitespace;
        // Spacing is added only between characters, never after the last one. Five characters at
        // size 100 with spacing 0.1 get 4 × 10 = 40 extra units.
        return w + spacing * size * (s.Length - 1);
    }

    /// <summary>Text centred on <paramref name="cx"/>, shrunk to fit, tracked.</summary>
    private static void Text(DrawingContext dc, string s, double cx, double y, double size, Color c, bool bold, bool serif, double spacing = 0, double maxWidth = double.MaxValue)
    {
        if (s.Length is 0) return;
        while (Measure(s, size, bold, serif, spacing) > maxWidth && size > 10) size *= 0.94;
        if (spacing <= 0)
        {
            var ft = Ft(s, size, c, bold, serif);
            // Subtracting the baseline makes y the text's baseline rather than its top.
            dc.DrawText(ft, new Point(cx - ft.WidthIncludingTrailingWhitespace / 2, y - ft.Baseline));
            return;
        }
        var x = cx - Measure(s, size, bold, serif, spacing) / 2;
        foreach (var ch in s)
        {
            var ft = Ft(ch.ToString(), size, c, bold, serif);
            dc.DrawText(ft, new Point(x, y - ft.Baseline));
            // The advance here must match Measure, or the centred start computed above would
            // drift.
            x += ft.WidthIncludingTrailingWhitespace + spacing * size;
        }
    }

    /// <summary>
    /// <paramref name="logo"/>, fitted in a <paramref name="maxW"/> x
    /// <paramref name="maxH"/> box and, when it is wider, capped by
    /// <paramref name="maxArea"/>, so a wide logo keeps its shape without
    /// turning the box into a long bar.
    /// </summary>
    private static Rect Fitted(System.Windows.Media.Imaging.BitmapSource logo, double cx, double cy, double maxW, double maxH, double maxArea = double.MaxValue)
    {
        // A zero pixel size would divide by zero below, so each side counts as at least one pixel.
        double nw = Math.Max(1, logo.PixelWidth);
        double nh = Math.Max(1, logo.PixelHeight);
        var scale = Math.Min(maxW / nw, maxH / nh);
        var area = nw * scale * nh * scale;
        // The area cap only bites when the fitted box nears the full 0.30 by 0.22 box. A logo with
        // that shape covers 0.066 q², above the 0.055 q² cap, so it shrinks by sqrt(0.055 /
        // 0.066), about 0.91. A square logo stops at 0.22 q (0.048 q²) and stays uncapped.
        if (area > maxArea) scale *= Math.Sqrt(maxArea / area);
        var w = nw * scale;
        var h = nh * scale;
        return new Rect(cx - w / 2, cy - h / 2, w, h);
    }

    /// <summary>The QR, drawn as vector squares, the logo on a light plate in its middle.</summary>
    public static void Code(DrawingContext dc, string text, Rect box, System.Windows.Media.Imaging.BitmapSource? logo)
    {
        using var gen = new QRCoder.QRCodeGenerator();
        // A code carrying a logo is built at level H so it can lose the area under the logo plate;
        // without one, level M keeps the code less dense.
        using var data = gen.CreateQrCode(text, logo is not null ? QRCoder.QRCodeGenerator.ECCLevel.H : QRCoder.QRCodeGenerator.ECCLevel.M);
        var modules = data.ModuleMatrix;
        // The matrix is read from three modules in on every side, so the drawn code is six modules
        // narrower than the matrix and one module is m = box.Width / count units.
        var count = modules.Count - 6;
        var m = box.Width / count;

        // White behind the whole code, so it scans over any background.
        dc.DrawRectangle(Brushes.White, null, box);
        Brush dark = B(Ink);

        var path = new StreamGeometry();
        using (var g = path.Open())
        {
            for (int r = 0; r < count; r++)
                for (int c = 0; c < count; c++)
                {
                    // The +3 offset matches the six modules dropped from the count, taking three
                    // from each edge.
                    if (!modules[r + 3][c + 3]) continue;
                    double x = box.X + c * m, y = box.Y + r * m;
                    g.BeginFigure(new Point(x, y), true, true);
                    // Each square runs 0.01 units past its neighbours, so adjacent dark modules
                    // overlap instead of leaving antialiased hairline seams between them.
                    g.LineTo(new Point(x + m + 0.01, y), false, false);
                    g.LineTo(new Point(x + m + 0.01, y + m + 0.01), false, false);
                    g.LineTo(new Point(x, y + m + 0.01), false, false);
                }
        }
        path.Freeze();
        dc.DrawGeometry(dark, null, path);

        if (logo is not null)
        {
            var q = box.Width;
            // The logo is drawn on a light plate and kept small: a code with a
            // logo is built at ECC level H, which still only recovers about 30%,
            // so a large logo here is a logo that breaks the scan.
            var logoBox = Fitted(logo, box.X + q / 2, box.Y + q / 2,
                maxW: q * 0.30, maxH: q * 0.22, maxArea: q * q * 0.055);
            // The white plate hides the modules under the logo, so the logo reads clearly and
            // those modules count as lost to error correction.
            dc.DrawRectangle(Brushes.White, null, logoBox);
            dc.DrawImage(logo, logoBox);
        }
    }

    private static string Shown(string url)
    {
        var shown = url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? url[8..] : url;
        var query = shown.IndexOf('?');
        return query < 0 ? shown : shown[..query];
    }

    /// <summary>
    /// One card, drawn in a unit-agnostic way: every measurement is a fraction
    /// of <paramref name="size"/>. The same routine draws the on-screen card, the
    /// PNG and the sheet.
    /// </summary>
    public static void Draw(DrawingContext dc, string styleKey, Size size, Info info)
    {
        var w = (double)size.W;
        var h = (double)size.H;
        var look = LookOf(styleKey);
        var cx = w / 2;
        // Story is 1920 / 1080 ≈ 1.78, so it counts as wide. Post (1.33) and stand (1.5) do not.
        var wide = h / w > 1.6; // a story rather than a square post
        // Everything drawn stays inside the card rectangle. This clip is popped at the end of
        // Draw, so every path must reach that Pop.
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, w, h)));

        // Geometry first, so the background can follow where the name lands.
        var logo = info.Logo;
        var logoSize = w * (wide ? 0.17 : 0.14);
        var logoTop = h * 0.05;
        // With a logo, the name sits below it.
        double nameLine = logo is not null ? logoTop + logoSize + w * 0.085 : h * 0.085 + w * 0.07;
        // The background is drawn after nameLine is known because the fresh look sizes its band
        // from it.
        look.Bg(dc, w, h, nameLine);

        if (logo is not null)
            dc.DrawImage(logo, Fitted(logo, cx, logoTop + logoSize / 2, maxW: w * 0.50, maxH: logoSize));

        Text(dc, info.Outlet, cx, nameLine, w * 0.082, look.Name, true, look.Serif, 0, w * 0.80);
        // From here on, nameLine marks the bottom of the name line, where the rule or ornament
        // starts.
        nameLine += w * 0.03;

        double y;
        if (look.Ornament)
        {
            var r = w * 0.16;
            var ny = nameLine + w * 0.012;
            dc.DrawLine(P(Gold, w * 0.003), new Point(cx - r, ny), new Point(cx - w * 0.025, ny));
            dc.DrawLine(P(Gold, w * 0.003), new Point(cx + w * 0.025, ny), new Point(cx + r, ny));
            Diamond(dc, cx, ny, w * 0.012, Gold);
            y = nameLine + w * 0.04;
        }
        else if (!look.Headline)
        {
            // The accent rule is 0.12 w wide and centred under the name.
            dc.DrawRectangle(B(look.Accent), null, new Rect(cx - w * 0.06, nameLine, w * 0.12, w * 0.006));
            y = nameLine + w * 0.03;
        }
        else
        {
            // Headline card: no rule, the headline follows the name.
            y = nameLine;
        }

        // The foot of the card sits above the padded bottom edge, and the QR is
        // centred in the space between the last rule and it.
        var bottom = h - w * 0.16;
        Text(dc, Shown(info.Url), cx, h - w * 0.105, w * 0.036, look.Foot, true, false, 0, w * 0.80);
        Text(dc, "PellaNor", cx, h - w * 0.062, w * 0.024, look.FootSoft, false, false, 0.06);

        // The QR is the largest thing on the card: guests scan it from across a
        // table.
        var label = look.Headline ? w * 0.24 : w * 0.075; // headline, or eyebrow: its bottom
        var slack = w * 0.035;
        var rest = bottom - y;
        var pillH = w * 0.09;
        var pillPad = w * 0.05 * 2; // room around the pill
        // The QR side is whatever height is left after the label, pill and padding, held between
        // 0.30 w and 0.72 w (story) or 0.60 w (other sizes). When the floor wins, the block can
        // overrun the space above the foot.
        var space = Math.Max(Math.Min(w * (wide ? 0.72 : 0.60), rest - label - pillH - pillPad - slack * 2), w * 0.30);
        var block = label + space + slack * 2 + pillH + pillPad;
        // The whole block of label, framed QR and pill is centred vertically between the rule and
        // the foot.
        var top = y + (rest - block) / 2;

        if (look.Headline)
        {
            Text(dc, "SCAN", cx, top + w * 0.15, w * 0.17, White, true, false, 0.04, w * 0.80);
            Text(dc, "FOR THE MENU", cx, top + w * 0.215, w * 0.05, White, true, false, 0.20);
        }
        else
            Text(dc, "SCAN FOR THE MENU", cx, top + w * 0.05, w * 0.038, look.Accent, true, false, 0.18, w * 0.80);
        // The label height is reserved whether a headline or a small eyebrow was drawn.
        top += label;

        // The frame is the QR side plus slack on every side, so the white code sits inset within
        // the coloured card.
        var card = new Rect(cx - space / 2 - slack, top, space + slack * 2, space + slack * 2);
        // The frame gets a border only in looks that define a CardBorder colour.
        dc.DrawRoundedRectangle(B(look.Card), look.CardBorder is { } b ? P(b, w * 0.008) : null, card, w * 0.035, w * 0.035);
        Code(dc, info.Url, new Rect(cx - space / 2, top + slack, space, space), logo);
        top = card.Bottom + w * 0.05;

        var pill = info.Label.ToUpperInvariant();
        var sz = w * 0.046;
        var pw = Measure(pill, sz, true, look.Serif, 0.12) + w * 0.12;
        dc.DrawRoundedRectangle(B(look.Pill), null, new Rect(cx - pw / 2, top, pw, pillH), pillH / 2, pillH / 2);
        // Putting the baseline 0.36 of the font size below the pill's middle roughly centres
        // capitals in the pill.
        Text(dc, pill, cx, top + pillH / 2 + sz * 0.36, sz, look.PillText, true, look.Serif, 0.12);
        dc.Pop();
    }

    // ---- Export -------------------------------------------------------------

    /// <summary>One card as a PNG, <paramref name="width"/> pixels wide.</summary>
    public static BitmapSource Picture(string styleKey, Size size, Info info, int width)
    {
        // The card's own units scale to the requested width. A story asked at 540 wide scales by
        // 0.5 and comes out 960 high.
        var scale = (double)width / size.W;
        var height = (int)Math.Round(size.H * scale);

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.PushTransform(new ScaleTransform(scale, scale));
            Draw(dc, styleKey, size, info);
            dc.Pop();
        }

        // At 96 dpi one device-independent unit is one pixel, so the bitmap's pixel size equals
        // width by height.
        var bmp = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(visual);
        // A frozen bitmap can be passed to the encoder or to another thread.
        bmp.Freeze();
        return bmp;
    }

    public static void SavePng(BitmapSource picture, string file)
    {
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(picture));
        using var stream = File.Create(file);
        enc.Save(stream);
    }

    /// <summary>A logo image decoded for painting, or null when it cannot be decoded.</summary>
    public static BitmapSource? Logo(byte[]? bytes)
    {
        // Null or empty bytes mean no logo, without trying to decode anything.
        if (bytes is null || bytes.Length == 0) return null;
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad decodes the whole image during EndInit, so the memory stream is not needed
            // after this method returns.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.StreamSource = new MemoryStream(bytes);
            // A logo is a few hundred pixels on a QR that is a couple thousand
            // wide: decoding more only spends memory on every card and page.
            img.DecodePixelWidth = 480;
            img.EndInit();
            img.Freeze();
            return img;
        }
        catch
        {
            // Any decoding failure gives a card with no logo, and the code is then built at level
            // M.
            return null; // an undecodable logo is no logo at all
        }
    }

    // ---- The print document ---------------------------------------------------

    /// <summary>
    /// One page holding <paramref name="child"/> at the given place and size.
    /// </summary>
    private static PageContent Page(System.Windows.Size page, UIElement child, double x, double y, double w, double h)
    {
        var fp = new FixedPage { Width = page.Width, Height = page.Height, Background = Brushes.White };
        if (child is FrameworkElement fe)
        {
            fe.Width = w;
            fe.Height = h;
        }
        FixedPage.SetLeft(child, x);
        FixedPage.SetTop(child, y);
        fp.Children.Add(child);
        // The page is measured and arranged here because it is never shown on screen. Without
        // this, ActualWidth and ActualHeight stay zero and the element renders nothing.
        fp.Measure(page);
        fp.Arrange(new Rect(page));
        var pc = new PageContent();
        ((System.Windows.Markup.IAddChild)pc).AddChild(fp);
        return pc;
    }

    /// <summary>
    /// One card per QR on its own page, centred, never larger than the page.
    /// </summary>
    public static FixedDocument Banners(string style, Size size, IEnumerable<Info> infos, System.Windows.Size page)
    {
        var doc = new FixedDocument();
        doc.DocumentPaginator.PageSize = page;

        // The size the owner picked, on the page: a card with real dimensions
        // (the stand size) keeps them, in 96-per-inch units, so the printed card
        // has its true size. Free sizes fit the page with a margin.
        double w, h;
        if (size.InchesW > 0)
        {
            // A size with real inches becomes 96 units per inch. The stand is 4 × 96 = 384 by 6 ×
            // 96 = 576.
            w = size.InchesW * 96;
            h = size.InchesH * 96;
        }
        else
        {
            // Taking 96 units from each page side leaves half an inch of margin on each edge while
            // keeping the card's aspect.
            var fit = Math.Min((page.Width - 96) / size.W, (page.Height - 96) / size.H);
            w = size.W * fit;
            h = size.H * fit;
        }
        // The card is only ever scaled down, never up, so a true-size card stays true unless the
        // page is smaller than it.
        var scale = Math.Min(1, Math.Min(page.Width / w, page.Height / h));
        w *= scale;
        h *= scale;

        foreach (var info in infos)
            doc.Pages.Add(Page(page, new BannerElement(style, size, info), (page.Width - w) / 2, (page.Height - h) / 2, w, h));

        return doc;
    }

    // ---- The counter sheet ----------------------------------------------------

    /// <summary>
    /// The counter sheet: the menu and every table as QR tiles, six to an A4
    /// page, scaled to fit the paper.
    /// </summary>
    public static FixedDocument Sheet(string outlet, string menuUrl, IEnumerable<Wellabex.Restro.Core.TableQr> tables, BitmapSource? logo, System.Windows.Size page)
    {
        // The menu first: it is the one code every sheet carries.
        var tiles = new List<(string, string)> { ("Menu", menuUrl) };
        // Tables follow the menu tile in the order given.
        tiles.AddRange(tables.Select(t => (t.Label, t.Url)));

        var doc = new FixedDocument();
        doc.DocumentPaginator.PageSize = page;
        // 793.33 by 1122.67 is A4 (210 × 297 mm) in 96-per-inch units. The sheet keeps that shape
        // and shrinks to fit other paper, centred.
        var sc = Math.Min(page.Width / 793.3333333333334, page.Height / 1122.6666666666667);
        var w = 793.3333333333334 * sc;
        var h = 1122.6666666666667 * sc;
        for (var i = 0; i < tiles.Count; i += 6)
            doc.Pages.Add(Page(page, new SheetElement(outlet, tiles.Skip(i).Take(6).ToList(), logo), (page.Width - w) / 2, (page.Height - h) / 2, w, h));
        return doc;
    }

    /// <summary>A card, drawn into the page it prints to.</summary>
    private sealed class BannerElement : FrameworkElement
    {
        private readonly string _style;
        private readonly Size _size;
        private readonly Info _info;

        public BannerElement(string style, Size size, Info info)
        {
            _style = style;
            _size = size;
            _info = info;
        }

        protected override void OnRender(DrawingContext dc)
        {
            // The card's own units to the page's.
            dc.PushTransform(new ScaleTransform(ActualWidth / _size.W, ActualHeight / _size.H));
            Draw(dc, _style, _size, _info);
            dc.Pop();
        }
    }

    /// <summary>
    /// One sheet page as one element: up to six tiles in two columns.
    /// </summary>
    private sealed class SheetElement : FrameworkElement
    {
        private readonly string _outlet;
        private readonly IReadOnlyList<(string Label, string Url)> _tiles;
        private readonly BitmapSource? _logo;

        public SheetElement(string outlet, IReadOnlyList<(string Label, string Url)> tiles, BitmapSource? logo)
        {
            _outlet = outlet;
            _tiles = tiles;
            _logo = logo;
        }

        protected override void OnRender(DrawingContext dc)
        {
            // The sheet is laid out in A4 points, 595 x 842, and scaled to the
            // element.
            dc.PushTransform(new ScaleTransform(ActualWidth / 595.0, ActualHeight / 842.0));

            const double pad = 28;
            // The tile grid fills A4 points exactly: 2 × 269.5 + 2 × 28 = 595 wide and 3 × 262 + 2
            // × 28 = 842 high.
            const double tw = 269.5, th = 262;

            var border = new Pen(B(C(0xFFDCCBC5)), 0.8) { DashStyle = new DashStyle(new double[] { 6.25, 5 }, 0) };
            border.Freeze();

            for (var i = 0; i < _tiles.Count; i++)
            {
                var (label, url) = _tiles[i];
                // Even indexes go in the left column and odd indexes in the right. Each row holds
                // two tiles, so six tiles fill three rows.
                var x = pad + i % 2 * tw;
                var y = pad + i / 2 * th;
                dc.DrawRectangle(null, border, new Rect(x, y, tw, th));
                var cx = x + tw / 2;

                Text(dc, _outlet, cx, y + 30, 15, Ink, true, false, 0, tw - 24);
                Text(dc, label, cx, y + 56, 22, Velvet, true, false, 0, tw - 24);
                // The 170-point code starts 68 points down the tile, leaving room for the outlet
                // and label lines above it.
                Code(dc, url, new Rect(cx - 85, y + 68, 170, 170), _logo);
                Text(dc, "Scan for the menu", cx, y + 68 + 170 + 20, 10.5, C(0xFF7A6A70), false, false);
            }

            dc.Pop();
        }
    }
}
