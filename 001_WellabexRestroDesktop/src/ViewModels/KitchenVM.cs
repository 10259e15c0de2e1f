namespace Wellabex.Restro.Desktop.ViewModels;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Wellabex.Restro.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

/// <summary>One KOT shown in a kitchen column, with the button that moves it on.</summary>
internal sealed partial class KotCard(Kot k, KitchenVM owner) : ObservableObject
{
    private readonly KitchenVM owner = owner;

    public Kot Kot { get; } = k;

    public string No => $"KOT {Kot.No}";
    public string Where => Kot.Where;
    public string Since => Fmt.Since(Kot.At);
    public string By => Kot.By;

    public IEnumerable<string> Lines => Kot.Lines.Select(l =>
        Fmt.Qty(l.Qty) + " × " + l.Name
        + (string.IsNullOrWhiteSpace(l.Variant) ? "" : $" ({l.Variant})")
        + (l.Addons.Count > 0 ? "  + " + string.Join(", ", l.Addons) : "")
        + (string.IsNullOrWhiteSpace(l.Notes) ? "" : $"  “{l.Notes}”"));

    /// <summary>What the button does now, phrased the way the cook thinks about it.</summary>
    public string Next => Kot.Status switch
    {
        "new" => "Start cooking",
        "preparing" => "Ready",
        _ => "Served",
    };

    [RelayCommand]
    private Task Go() => owner.Advance(this);

    [RelayCommand]
    private Task Print() => owner.Reprint(this);
}

/// <summary>
/// The kitchen screen: three columns, each fed from one place on the server.
/// New → Cooking → Ready, then away. Updates come pushed through the hub; a slow
/// poll underneath makes sure that nothing gets missed.
/// </summary>
internal sealed partial class KitchenVM : ObservableObject
{
    public ObservableCollection<KotCard> New { get; } = [];
    public ObservableCollection<KotCard> Cooking { get; } = [];
    public ObservableCollection<KotCard> Ready { get; } = [];

    [ObservableProperty] private string error = "";

    /// <summary>
    /// Fifteen seconds between loads, so a missed hub message shows up at the latest one tick
    /// later.
    /// </summary>
    private readonly DispatcherTimer tick = new() { Interval = TimeSpan.FromSeconds(15) };

    public KitchenVM()
    {
        Hub.I.Changed += k =>
        {
            // Only these three change keys refresh the screen; any other key the hub raises is
            // ignored here.
            if (k is "kot" or "order" or "orders")
            {
                Load();
            }
        };
        tick.Tick += (_, _) => Load();
        tick.Start();
    }

    [RelayCommand]
    public async Task Load()
    {
        try
        {
            // Kots that don't have one of the three statuses are fetched but land in no column.
            List<Kot> open = await Hub.I.Api.Kots();

            Fill(New, open.Where(k => k.Status == "new"));
            Fill(Cooking, open.Where(k => k.Status == "preparing"));
            Fill(Ready, open.Where(k => k.Status == "ready"));

            // A load that succeeds clears the banner left by an earlier failure.
            Error = "";
        }
        catch (ApiException ex)
        { Error = ex.Message; }
    }

    /// <summary>
    /// Refills a column: clears it, then adds a card for each ticket, oldest first.
    /// </summary>
    private void Fill(ObservableCollection<KotCard> to, IEnumerable<Kot> kots)
    {
        // Each refresh throws away every card and builds new ones, so a card never outlives one
        // load and its Since text is worked out again each time.
        to.Clear();
        foreach (Kot k in kots.OrderBy(k => k.At))
        {
            to.Add(new KotCard(k, this));
        }
    }

    /// <summary>Moves a ticket one stage along.</summary>
    public async Task Advance(KotCard c)
    {
        // Mirrors the Next text on the card: new goes to preparing, preparing to ready, and any
        // other status, ready included, goes to served.
        string next = c.Kot.Status switch
        {
            "new" => "preparing",
            "preparing" => "ready",
            _ => "served",
        };

        try
        {
            await Hub.I.Api.SetKotStatus(c.Kot.Id, next);

            // Refresh here, so the change shows at once.
            await Load();
        }
        catch (ApiException ex)
        { ShellVM.I.Say(ex.Message); }
    }

    public async Task Reprint(KotCard c)
    {
        try
        {
            // This catches every exception, not just ApiException, so a printer fault shows as a
            // message rather than escaping the command.
            await Hub.I.Printer.Kot(c.Kot);
            ShellVM.I.Say($"KOT {c.Kot.No} printed again");
        }
        catch (Exception ex)
        { ShellVM.I.Say(ex.Message); }
    }
}
