using System;
using System.Collections.Generic;
using System.Linq;

namespace Wellabex.Restro.Core;

/// <summary>One line of a receipt in text. A block that can't be written as text is carried in <c>Pic</c>.</summary>
public sealed record TLine(string Text, Receipt.Align Align = Receipt.Align.Left, bool Bold = false,
                           Receipt.Size Size = Receipt.Size.Normal, Receipt.Block Pic = null);

public static class PrinterText
{
    /// Characters across each paper width, at normal size.
    public static int ColsOf(int dots) => dots >= 576 ? 48 : dots >= 512 ? 42 : 32;

    /// <summary>
    /// Multi-character swaps run before the ASCII filter, so "₹" prints as "Rs." rather than '?'.
    /// </summary>
    private static string Swap(string s) => s.Replace("₹", "Rs.").Replace("×", "x").Replace("·", "-")
        .Replace("–", "-").Replace("—", "-").Replace("“", "\"").Replace("”", "\"")
        .Replace("‘", "'").Replace("’", "'").Replace("…", "...");

    /// Common signs become plain ones; anything else outside printable ASCII becomes '?'.
    public static string Plain(string s) => new(Swap(s).Select(c => c is >= ' ' and <= '~' ? c : '?').ToArray());

    /// True when the text prints as plain ASCII without any '?'.
    public static bool Fits(string s) => Swap(s).All(c => c is >= ' ' and <= '~');

    /// <summary>
    /// Words longer than the width are cut into width-sized pieces; empty text still yields one
    /// empty line, so a blank receipt line keeps its place.
    /// </summary>
    private static List<string> Wrap(string s, int width)
    {
        var r = new List<string>();
        string cur = "";
        foreach (var w in Plain(s).Split(' '))
        {
            var word = w;
            while (word.Length > width) { if (cur.Length > 0) { r.Add(cur); cur = ""; } r.Add(word[..width]); word = word[width..]; }
            if (cur.Length == 0) cur = word;
            else if (cur.Length + 1 + word.Length <= width) cur += " " + word;
            else { r.Add(cur); cur = word; }
        }
        // Covers empty input, where Split gives one empty word and nothing was added.
        if (cur.Length > 0 || r.Count == 0) r.Add(cur);
        return r;
    }

    /// One line per line of the receipt, the way the printer will break it.
    public static List<TLine> Lines(IReadOnlyList<Receipt.Block> blocks, int cols)
    {
        var o = new List<TLine>();
        foreach (var b in blocks)
        {
            // Printed as a picture, so the text only marks where it goes — and only when it really can't be the text.
            bool keepText = b switch
            {
                Receipt.Line l => Fits(l.Text),
                Receipt.Pair p => Fits(p.Left) && Fits(p.Right),
                Receipt.Item i => Fits(i.Name) && Fits(i.Extra) && Fits(i.Calc) && Fits(i.Amount),
                Receipt.Cols c => c.Cells.All(Fits),
                Receipt.Logo or Receipt.Qr => false,
                _ => true,
            };
            // The block itself rides along in Pic with blank text, keeping the line count in step
            // with the printout.
            if (!keepText) { o.Add(new TLine("", Receipt.Align.Left, false, Receipt.Size.Normal, b)); continue; }

            switch (b)
            {
                case Receipt.Line l:
                    // Big type is double width, so 48 columns hold 24 characters.
                    int w = l.Size == Receipt.Size.Big ? cols / 2 : cols;  // big type, half the characters
                    foreach (var line in Wrap(l.Text, w)) o.Add(new TLine(line, l.Align, l.Bold, l.Size));
                    break;
                case Receipt.Pair p:
                    {
                        var r = Plain(p.Right);
                        // A pair too long to share one line of double-width type is printed tall instead.
                        var side = p.Size == Receipt.Size.Big && Plain(p.Left).Length + 1 + r.Length > cols / 2 ? Receipt.Size.Tall : p.Size;
                        int w2 = side == Receipt.Size.Big ? cols / 2 : cols;
                        // The left side keeps at least 6 columns even when the right side is long,
                        // so it can overrun the line.
                        var left = Wrap(p.Left, Math.Max(6, w2 - r.Length - 1));
                        for (int i = 0; i < left.Count; i++)
                            o.Add(new TLine(i == 0 ? left[i] + new string(' ', Math.Max(1, w2 - left[i].Length - r.Length)) + r : left[i], Receipt.Align.Left, p.Bold, side));
                        break;
                    }
                case Receipt.Item it:
                    {
                        foreach (var line in Wrap(it.Name, cols)) o.Add(new TLine(line, Receipt.Align.Left, true));
                        if (!string.IsNullOrWhiteSpace(it.Extra)) foreach (var line in Wrap(it.Extra, cols - 2)) o.Add(new TLine("  " + line));
                        // The calc line is indented two spaces to sit under the item name.
                        var left = "  " + Plain(it.Calc);
                        var right = Plain(it.Amount);
                        o.Add(new TLine(left + new string(' ', Math.Max(1, cols - left.Length - right.Length)) + right));
                        break;
                    }
                case Receipt.Cols c:
                    {
                        // Proportional columns, padded out to the full paper width so the last column lines up under the amount above.
                        double total = c.Weights.Sum();
                        var widths = c.Weights.Select(w3 => (int)(cols * w3 / total)).ToList();
                        // Truncation leaves columns over; the last cell takes them so the row
                        // spans exactly cols. Weights 1,1,1 at 32 give 10,10,12.
                        widths[^1] += cols - widths.Sum();
                        string row = string.Concat(c.Cells.Select((cell, i) =>
                        {
                            var t = Plain(cell);
                            if (t.Length > widths[i]) t = t[..widths[i]];
                            // The first cell is left-aligned, the rest right-aligned like amounts.
                            return i == 0 ? t.PadRight(widths[i]) : t.PadLeft(widths[i]);
                        }));
                        o.Add(new TLine(row, Receipt.Align.Left, c.Bold));
                        break;
                    }
                case Receipt.Rule:
                    o.Add(new TLine(new string('-', cols)));
                    break;
                case Receipt.Gap:
                    o.Add(new TLine(""));
                    break;
            }
        }
        return o;
    }
}
