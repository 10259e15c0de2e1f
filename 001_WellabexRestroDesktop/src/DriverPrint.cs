using System.Printing;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Block = Wellabex.Restro.Core.Receipt.Block;

namespace Wellabex.Restro.Desktop;

/// <summary>
/// Printing through the printer's own Windows driver, for printers we
/// cannot reach raw. The bytes never go to the printer; WPF draws the
/// slip into pages, and the driver turns the pages into the printer's
/// own language.
///
/// Page and margins are not guessed. The page is the paper size the
/// driver reports. The slip is placed in PageImageableArea, the part
/// the printer will actually print on. It is cut into pages the height
/// of that area, at the slip's own breaks where one fits.
/// </summary>
internal static class DriverPrint
{
    // Thermal stock is 58 or 80 mm, a kiosk or a counter printer's 72.
    // More than that is a mistake, not a printer.
    private const double MaxWidth = 340.0;

    private static PrintQueue Queue(string name)
    {
        var server = new LocalPrintServer();
        // Queues shared from another machine are listed only under Connections, so both kinds are
        // searched.
        var types = new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections };
        foreach (var q in server.GetPrintQueues(types))
        {
            // Either the full name or the short name matches, with case ignored; the first match
            // wins.
            if (string.Equals(q.FullName, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(q.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return q;
            }
            // Every queue that is not returned is disposed here; the one returned is the caller's
            // to dispose.
            q.Dispose();
        }
        throw new PrintError($"Printer \"{name}\" was not found. Check it is on and set up in Windows.");
    }

    public static void Print(string printer, System.Collections.Generic.IReadOnlyList<Block> blocks,
        string title, int copies, double scale)
    {
        using var queue = Queue(printer);
        try
        {
            // The ticket is cloned so the copy count set below stays with this job and does not
            // change the queue's own ticket.
            var ticket = (queue.UserPrintTicket ?? queue.DefaultPrintTicket).Clone();
            // Copies are held to 1 through 9, so zero or a negative count still prints one.
            ticket.CopyCount = Math.Clamp(copies, 1, 9);
            var caps = queue.GetPrintCapabilities(ticket);

            // The page the driver reports, in 1/96 inch; Letter if it
            // reports nothing.
            var size = new Size(caps.OrientedPageMediaWidth ?? 816, caps.OrientedPageMediaHeight ?? 1056);

            // The area it will print on, in the driver's own units (1/96 inch),
            // which is the same unit the Size uses.
            var area = caps.PageImageableArea;
            // With no imageable area reported, the whole page is used, starting at its corner.
            double ox = area?.OriginWidth ?? 0, oy = area?.OriginHeight ?? 0;
            double aw = area?.ExtentWidth ?? size.Width, ah = area?.ExtentHeight ?? size.Height;

            // Nobody wants this slip pinned to the edge of the paper.
            int margin = aw > 400 ? 24 : 0;

            // The slip is drawn at 58 mm (384) or 80 mm (576) dots and scaled
            // to at most MaxWidth; a page holds as many dots as the printable
            // height allows.
            double width = Math.Max(120, Math.Min(aw - margin * 2, MaxWidth));
            // Under 240 page units the slip is laid out as 58 mm dots, otherwise as 80 mm. For
            // example, a 204-unit width gives 384 dots at 0.53 units a dot.
            int dots = width < 240 ? 384 : 576;
            double unit = width / dots;
            // The page height is in slip dots, not page units. For example, a Letter area of 1056
            // with 24 margins at 0.59 units a dot holds about 1708 dots. The 200-dot floor keeps
            // the loop below moving on a very short area.
            double pageHeight = Math.Max(200, (ah - margin * 2) / unit);

            var (height, breaks) = SlipPainter.Measure(blocks, dots, scale);

            // Each page ends at the last break that fits, or at the full page
            // height if none does.
            var ranges = new List<(double Top, double Bottom)>();
            double start = 0;
            // The half-dot slack stops a rounding sliver from becoming a page of its own.
            while (start < height - 0.5)
            {
                double limit = start + pageHeight;
                // A break counts only if it lies more than a dot past the start, so every page
                // moves forward. With no such break, the page is cut at the full height.
                double end = limit >= height
                    ? height
                    : breaks.LastOrDefault(e => e > start + 1 && e <= limit, limit);
                ranges.Add((start, end));
                start = end;
            }
            // An empty slip still gives one page, so the driver always receives a document.
            if (ranges.Count == 0) ranges.Add((0, height));

            var writer = PrintQueue.CreateXpsDocumentWriter(queue);
            // The slip is centred across the printable area and dropped by the top margin.
            writer.Write(new Pages(blocks, dots, scale, ranges, size,
                ox + (aw - width) / 2, oy + margin, unit), ticket);
        }
        catch (Exception ex) when (ex is not PrintError)
        {
            // What the operator should hear is what happened; the stack
            // trace goes to the log.
            Log.Write($"driver print to {printer}", ex);
            // The message is shown to the operator as it stands; PrintError is let through above
            // with its own wording.
            throw new PrintError($"\"{printer}\" did not take the bill: {ex.Message}");
        }
    }

    private sealed class Pages(IReadOnlyList<Block> blocks, int dots, double scale,
        List<(double Top, double Bottom)> ranges, Size size, double left, double top, double k)
        : DocumentPaginator
    {
        public override DocumentPage GetPage(int n)
        {
            var (at, to) = ranges[n];
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                // k takes a dot to the page's units; the clip keeps
                // each page to its own part of the slip.
                dc.PushTransform(new TranslateTransform(left, top));
                // The order is significant. The page is placed, then scaled to dots, then clipped
                // to this page's band, and only then is the slip shifted up by the band's top.
                dc.PushTransform(new ScaleTransform(k, k));
                dc.PushClip(new RectangleGeometry(new Rect(0, 0, dots, to - at)));
                dc.PushTransform(new TranslateTransform(0, -at));
                SlipPainter.Draw(dc, blocks, dots, scale);
                dc.Pop();
                dc.Pop();
                dc.Pop();
                // There is one Pop for each of the four pushes.
                dc.Pop();
            }
            return new DocumentPage(visual, size, new Rect(size), new Rect(size));
        }

        public override bool IsPageCountValid => true;
        public override int PageCount => ranges.Count;
        /// <summary>
        /// The page size is fixed by the driver's paper, so setting it does nothing.
        /// </summary>
        public override Size PageSize { get => size; set { } }
        public override IDocumentPaginatorSource? Source => null;
    }
}
