/*
 * Edits one printer's settings, keeping its own copy of each value for the screen and writing
 * every edit straight back to the shared PrinterLink, then calling the owner's save callback. Each
 * property's change handler turns a raw entry into a value the link accepts before writing it, so
 * bad text never reaches the link. Find fills Found from a network search, Use copies a picked
 * address into Host, and Test sends a test slip, with Status showing the outcome of both.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Wellabex.Restro.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Wellabex.Restro.Desktop.ViewModels;

/// <summary>
/// One printer on the "Printing" settings tab. It edits the live
/// <see cref="PrinterLink"/> directly — every change goes through the owner's
/// save callback, so nothing needs a Save button here.
/// </summary>
internal sealed partial class PrinterVM : ObservableObject
{
    private readonly PrinterLink link;
    private readonly Action saved;

    public PrinterVM(PrinterLink link, Action saved)
    {
        this.link = link;
        this.saved = saved;

        // The backing fields are set here rather than the properties, so the change handlers don't
        // run and no save happens while the screen is being built.
        kind = link.Kind;
        name = link.Name;
        host = link.Host;
        port = link.Port.ToString();
        paper = link.Paper;
        wide512 = link.Dots == 512;
        mode = link.Mode == "text" ? "text" : "picture";
        image = link.Image == "escstar" ? "escstar" : "gsv0";
        // A stored 70 columns is outside 24–64, so the box shows "0", meaning Auto.
        cols = link.Cols >= 24 && link.Cols <= 64 ? link.Cols.ToString(CultureInfo.InvariantCulture) : "0";
    }

    public PrinterLink Link => link;

    /// <summary>"Auto · 32" under the chars-per-line box — what Auto works out
    /// at the current paper width (PrinterText.ColsOf).</summary>
    public string AutoCols => $"Auto · {PrinterText.ColsOf(link.Width)}";

    /// <summary>Fills <see cref="Installed"/> with this machine's queue names.</summary>
    public void List()
    {
        Installed.Clear();
        // Clearing first means that calling List more than once leaves no repeated queue names.
        foreach (string queue in Spooler.Installed()) Installed.Add(queue);
    }

    [RelayCommand]
    private void Paper58() => Paper = 58;

    [RelayCommand]
    private void Paper80() => Paper = 80;

    [RelayCommand]
    private async Task Find()
    {
        // Searching stays true for the whole await, and the finally block turns it off even when
        // the search throws.
        Searching = true;
        Status = "Looking on this PC's network for printers on port 9100…";
        try
        {
            List<string> found = await Lan.Search();
            Found.Clear();
            foreach (string ip in found) Found.Add(ip);
            Status = found.Count == 0
                ? "No network printer answered. Is it on, and on the same Wi-Fi / LAN?"
                : $"{found.Count} found — pick one.";
        }
        catch (Exception exception)
        {
            Status = exception.Message;
        }
        finally
        {
            Searching = false;
        }
    }

    [RelayCommand]
    private void Use(string ip)
    {
        Host = ip;
    }

    [RelayCommand]
    private async Task Test()
    {
        Status = "Printing a test slip…";
        try
        {
            await Hub.I.Printer.Test(link);
            // The message only means the slip was sent; this code gets no reply saying it actually
            // printed.
            Status = "Sent to " + link.Label + ". If nothing came out, check the paper, the cable and the printer's name.";
        }
        catch (Exception exception)
        {
            Status = exception.Message;
        }
    }

    [ObservableProperty] private string kind;
    partial void OnKindChanged(string value) { link.Kind = value; saved(); }

    [ObservableProperty] private string name;
    partial void OnNameChanged(string value) { link.Name = value ?? ""; saved(); }

    [ObservableProperty] private string host;
    partial void OnHostChanged(string value) { link.Host = (value ?? "").Trim(); saved(); }

    [ObservableProperty] private string port;
    partial void OnPortChanged(string value)
    {
        // Anything that isn't a port from 1 to 65535 is stored as 9100: "70000" and "abc" both
        // give 9100.
        link.Port = int.TryParse(value, out int number) && number > 0 && number < 65536 ? number : 9100;
        saved();
    }

    [ObservableProperty] private int paper;
    partial void OnPaperChanged(int value)
    {
        link.Paper = value;
        // Setting Wide512 here runs OnWide512Changed, which writes Dots = 0 and saves as well, so
        // a switch to 58 can save twice.
        if (value == 58) Wide512 = false;          // a 58mm head can't make a 512-dot row
        saved();
        // AutoCols is worked out from the link, so the screen is told to read it again after the
        // link has changed.
        OnPropertyChanged(nameof(AutoCols));
    }

    [ObservableProperty] private bool wide512;
    partial void OnWide512Changed(bool value)
    {
        link.Dots = value ? 512 : 0;               // 0 = follow the paper width
        saved();
        OnPropertyChanged(nameof(AutoCols));
    }

    [ObservableProperty] private bool searching;
    [ObservableProperty] private string status = "";

    [ObservableProperty] private string mode;
    partial void OnModeChanged(string value)
    {
        // Any value other than "text" is stored as "picture", so the link only ever holds one of
        // these two.
        link.Mode = value == "text" ? "text" : "picture";
        saved();
    }

    [ObservableProperty] private string image;
    partial void OnImageChanged(string value)
    {
        link.Image = value == "escstar" ? "escstar" : "gsv0";
        saved();
    }

    [ObservableProperty] private string cols;
    partial void OnColsChanged(string value)
    {
        // Entering 20 or "auto" stores 0, and the AutoCols figure then applies.
        link.Cols = int.TryParse(value, out int number) && number >= 24 && number <= 64 ? number : 0;
        saved();
    }

    /// <summary>Names of this machine's print queues — filled afresh by <see cref="List"/>.</summary>
    public ObservableCollection<string> Installed { get; } = new();

    /// <summary>IPs that answered on port 9100.</summary>
    public ObservableCollection<string> Found { get; } = new();
}
