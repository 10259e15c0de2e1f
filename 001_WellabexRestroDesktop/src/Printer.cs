using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Wellabex.Restro.Core;
using static Wellabex.Restro.Core.Receipt;

namespace Wellabex.Restro.Desktop;

/// <summary>
/// The billing space's connection to its printers: something to draw
/// the bill into (so the screen shows it before anyone prints it), and
/// jobs to send — bill, KOT, drawer.
/// </summary>
internal sealed class Printer
{
    public Printer(Prefs prefs, Func<byte[]?> logo)
    {
        Prefs = prefs;
        this.logo = logo;
    }

    public Prefs Prefs { get; }
    private readonly Func<byte[]?> logo;

    /// <summary>
    /// The slip as bitmap — for the billing screen's print preview.
    /// </summary>
    public System.Windows.Media.Imaging.BitmapSource Picture(IReadOnlyList<Block> blocks, PrinterLink link, bool bill = true)
    {
        // The user's scale is applied only to bills; KOTs and test pages draw at 1.
        double scale = bill ? Prefs.Scale : 1;
        // Driver printers always preview at 576 dots, the same width DriverPrint lays out when its
        // area is 240 units or wider.
        if (link.Driver) return SlipPainter.Paint(blocks, 576, scale).Item1;
        if (link.Mode == "text")
            return SlipPainter.PaintText(PrinterText.Lines(blocks, link.Letters), link.Letters, link.Width);
        return SlipPainter.Paint(blocks, link.Width, scale).Item1;
    }

    /// <summary>The bill/preview content, exactly as sent to the printer.</summary>
    public List<Block> BillBlocks(Outlet o, BillTotals b, string title) => Receipt.Bill(
        Prefs.Design, o, b, title, Prefs.Footer, Prefs.Logo ? logo() : null, Prefs.Look);

    /// <summary>The "Due" proof content — the bill's layout, with the
    /// payment details from Upi.Of.</summary>
    public List<Block> DueBlocks(Outlet o, BillTotals b, string title) => Receipt.Due(
        Prefs.Design, o, b, title, Prefs.Footer, Prefs.Logo ? logo() : null,
        Upi.Of(o, b.GrandTotal, title), Prefs.Look);

    public Task Bill(Outlet o, BillTotals b, string title, bool cash)
        => Send(Prefs.Bill, BillBlocks(o, b, title),
            $"Bill {b.BillNo}", Prefs.Copies, Prefs.Drawer && cash);

    /// <summary>
    /// A Due bill is a proof, not a tax document: one copy, and never a
    /// drawer kick whatever the bill says — nobody has paid anything yet.
    /// </summary>
    public Task Due(Outlet o, BillTotals b, string title)
        => Send(Prefs.Bill, DueBlocks(o, b, title),
            $"Bill {title}", 1, false);

    public Task Kot(Core.Kot k)
        => Send(Prefs.KotPrinter, Receipt.KotTicket(k), $"KOT {k.No}", 1, false, bill: false);

    public Task Test(PrinterLink link)
    {
        List<Block> b =
        [
            new Line("PellaNor", Align.Center, Size.Big, Bold: true),
            new Line("Printer test", Align.Center, Size.Normal),
            new Rule(),
            new Pair("Printer", link.Label),
            .. link.Driver
                ? new List<Block> { new Pair("Prints through", "its Windows driver") }
                : new List<Block>
                {
                    new Pair("Paper", $"{link.Paper} mm"),
                    new Pair("Dots across", link.Width.ToString(CultureInfo.InvariantCulture)),
                    new Pair("Prints as", link.Mode == "text" ? $"text, {link.Letters} a line" : "picture"),
                    new Pair("Picture", link.Image == "escstar" ? "older printer (ESC *)" : "standard (GS v 0)"),
                },
            new Rule(),
            .. link.Mode == "text" && !link.Driver
                ? new List<Block>
                {
                    new Line(new string('1', 10) + new string('2', 10) + new string('3', 10)
                        + new string('4', 10) + new string('5', 8), Align.Left, Size.Normal),
                }
                : new List<Block>(),
            new Line("₹ हिंदी বাংলা ✓ — if you can read this, it prints.", Align.Center, Size.Normal),
        ];
        return Send(link, b, "Printer test", 1, false, bill: false);
    }

    public async Task OpenDrawer()
    {
        var link = Prefs.Bill;
        // The drawer pulse always goes to the bill printer, whichever printer printed the slip.
        if (!link.Ready) throw new PrintError("Set up the bill printer first (Settings → Printers).");
        await Raw(link, EscPos.Drawer(), "Drawer");
    }

    private async Task Send(PrinterLink link, List<Block> blocks, string title, int copies, bool drawer, bool bill = true)
    {
        if (!link.Ready) throw new PrintError("Set up the printer first (Settings → Printers).");
        double scale = bill ? Prefs.Scale : 1;

        // Through the queue's own driver; the drawer still gets its raw
        // pulse.
        if (link.Driver)
        {
            // DriverPrint runs synchronously, so a driver job blocks the caller until it has been
            // handed to the queue.
            DriverPrint.Print(link.Name, blocks, title, copies, scale);
            // A driver job cannot carry the kick, so the pulse goes as its own raw job after the
            // print.
            if (drawer) await Raw(link, EscPos.Drawer(), "Drawer");
            return;
        }

        byte[] bytes;
        if (link.Mode == "text")
        {
            var lines = PrinterText.Lines(blocks, link.Letters);
            bytes = EscPos.TextJob(lines,
                b => SlipPainter.Paint(new[] { b }, link.Width).Item2,
                copies, 3, true, drawer, link.Image);
        }
        else
        {
            bytes = EscPos.Commands(SlipPainter.Paint(blocks, link.Width, scale).Item2,
                copies, 3, true, drawer, link.Image, 255);
        }

        await Raw(link, bytes, title);
    }

    private static Task Raw(PrinterLink link, byte[] bytes, string title) =>
        link.Kind == "lan"
            ? Lan.Send(link.Host, link.Port, bytes)
            : Task.Run(() => Spooler.Send(link.Name, bytes, title));
}
