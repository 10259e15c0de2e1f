using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Wellabex.Restro.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Wellabex.Restro.Desktop.ViewModels;

/// <summary>The screen when the business can't bill right now — because its
/// plan has ended, or because its plan opens the phone app only.
/// <para>Two situations, and the words are different: an owner pays to be back
/// (Renew); a managed restaurant is asked to get its partner onto it (WhatsApp).</para></summary>
internal sealed partial class LockVM : ObservableObject
{
    public LockVM(Me me)
    {
        Me = me;
        // Prices are fetched only for an owner who is not managed, the same rule as ShowPrices;
        // everyone else keeps the default price line.
        if (me.IsOwner && !me.IsManaged) _ = LoadPrices();

        // The plan just came back — so come back in. The timer below is
        // the backstop for when this notice never arrives.
        Hub.I.Changed += async kind =>
        {
            // Only a plan notice counts, and only while this screen is still showing, since the
            // handler stays attached after the screen is left.
            if (kind != "plan" || ShellVM.I.Screen != this) return;
            try
            {
                var me = await Hub.I.LoadMe();
                ShellVM.I.Route(me);
            }
            catch { /* the backstop timer below comes around again */ }
        };

        // A locked desktop is usually being looked at because the renewal
        // already happened on the phone — so check, quietly, for a while, and
        // let the bill come back on its own. Without this the screen waited on
        // a click. This only ever finds a plan that is covering the desktop —
        // it never renews anything.
        look.Tick += async (_, _) =>
        {
            // Once another screen has taken over, the timer stops itself on its next tick.
            if (ShellVM.I.Screen != this) { look.Stop(); return; }
            try
            {
                var me = await Hub.I.LoadMe();
                // Both must hold: a plan that is active but phone-only keeps the lock up, so
                // routing happens only when the desktop is covered.
                if (me.Subscription.Active && me.Subscription.Covers) { look.Stop(); ShellVM.I.Route(me); }
            }
            catch { /* still no connection — the next look will do */ }
        };
        // The timer starts for every lock screen, managed or not, and ticks every 15 seconds until
        // the plan covers the desktop or the screen changes.
        look.Start();
    }

    public Me Me { get; }
    public bool IsOwner => Me.IsOwner;
    public Managed? Partner => Me.ManagedBy;
    public bool IsManaged => Me.ManagedBy is not null;

    /// <summary>Prices are shown here only to a buyer — an owner whose plan has
    /// ended and who is not managed by a partner.</summary>
    public bool ShowPrices => Me.IsOwner && !IsManaged;

    /// <summary>An active plan that opens the phone app only.</summary>
    public bool PhoneOnly => Me.Subscription.Active && !Me.Subscription.Covers;

    /// <summary>
    /// A phone-only plan takes its own title; anything else not covering the desktop reads as
    /// ended.
    /// </summary>
    public string Title =>
        PhoneOnly ? (IsManaged ? "This computer is not on the plan" : "This computer needs the Desktop plan")
        : "The plan has ended";

    public string Words
    {
        get
        {
            // A managing partner comes first: the words name the partner whatever the user's role.
            if (Me.ManagedBy is { } partner)
                return PhoneOnly
                    ? "This restaurant's plan opens the phone app only. To bill on this computer too, ask " + partner.Who + " to add Desktop."
                    : "To go on billing, ask " + partner.Who + " to renew this restaurant's plan. The menu, tables and bills are all kept.";
            if (PhoneOnly)
                return Me.IsOwner
                    ? "Your plan opens the phone app only. Take Phone + Desktop to bill on this computer too — what is left of your plan comes on as extra days."
                    : "This restaurant's plan is for the phone app only. Ask the owner to add Desktop to bill on this computer.";
            return Me.IsOwner
                ? "Your Wellabex Restro plan has ended. Renew it to go on billing — your menu, tables and bills are all kept."
                : "This restaurant's Wellabex Restro plan has ended. Ask the owner to renew it.";
        }
    }

    /// <summary>The plans that open the desktop, and what a year of each costs.</summary>
    [ObservableProperty] string price = "Desktop · Phone + Desktop — a year, + GST";
    [ObservableProperty] bool busy;
    [ObservableProperty] string error = "";

    /// <summary>Quietly asks again while the screen is open, so a renewal that happens
    /// on the phone brings billing back on its own.</summary>
    readonly DispatcherTimer look = new() { Interval = System.TimeSpan.FromSeconds(15) };

    private async Task LoadPrices()
    {
        try
        {
            var offers = (await Hub.I.Api.Plan()).Offers
                .Where(o => o.Platforms.Contains("desktop")).ToList();
            // With no desktop offer the default line stays. GST wording follows the first offer
            // only, so offers are assumed to agree on it.
            if (offers.Count > 0)
                Price = string.Join("  ·  ", offers.Select(o => o.Name + " " + Fmt.Short(o.Price)))
                        + (offers[0].GstOnTop ? " — a year, + GST" : " — a year");
        }
        catch { /* the line is a convenience — the buttons still work without it */ }
    }

    [RelayCommand]
    private async Task Check()
    {
        Busy = true;
        try
        {
            // The desktop is usually coming back because the renewal happened
            // on the phone — so ask again.
            ShellVM.I.Route(await Hub.I.LoadMe());
        }
        catch (ApiException e) { Error = e.Message; }
        finally { Busy = false; }
    }

    /// <summary>Opens a WhatsApp chat with the partner who manages this restaurant.</summary>
    [RelayCommand]
    private void WhatsAppPartner()
    {
        if (Me.ManagedBy is { } p) Win32.Open(p.WhatsApp);
    }

    /// <summary>The owner renews in the renewal window; once it reports success,
    /// the screen is routed again. A cancelled payment changes nothing.</summary>
    [RelayCommand]
    private async Task Renew()
    {
        // A second click while busy, or a managed restaurant, does nothing; renewal goes through
        // the partner.
        if (Busy || IsManaged) return;
        Busy = true;
        Error = "";
        try
        {
            // Only a reported success loads Me again and routes; a cancelled window leaves the
            // screen as it is.
            if (await Views.RenewWindow.Run(System.Windows.Application.Current.MainWindow))
                ShellVM.I.Route(await Hub.I.LoadMe());
        }
        catch (ApiException e) { Error = e.Message; }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task SignOut()
    {
        await Hub.I.SignOut();
        ShellVM.I.Screen = new SignInVM();
    }
}
