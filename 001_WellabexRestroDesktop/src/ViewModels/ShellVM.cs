using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using Wellabex.Restro.Core;
using Wellabex.Restro.Desktop.Services;

namespace Wellabex.Restro.Desktop.ViewModels;

/// <summary>The window's shell — screen on the left, navigation when signed in.</summary>
internal sealed partial class ShellVM : ObservableObject
{
    /// <summary>
    /// Set by the constructor, so it stays null until the first shell is built; every later shell
    /// takes its place.
    /// </summary>
    public static ShellVM I { get; private set; } = null!;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Main), nameof(BarTitle))]
    private object? screen;

    [ObservableProperty] private bool updateShown;
    private string? updateSaidFor;
    private bool heard;

    public SnackbarMessageQueue Messages { get; } = new(System.TimeSpan.FromSeconds(3.5));
    public ObservableCollection<GuestAlertVM> Alerts { get; } = [];

    [ObservableProperty] private string updateTitle = "";
    [ObservableProperty] private string updateNotes = "";
    private readonly DispatcherTimer updateTick = new() { Interval = System.TimeSpan.FromSeconds(20) };

    /// <summary>The bar's left end shows the name of the outlet that is open.</summary>
    public string BarTitle => (Screen as MainVM)?.OutletName ?? "PellaNor";

    public MainVM? Main => Screen as MainVM;

    public ShellVM()
    {
        I = this;
        var h = Hub.I;
        // The hub is signed out before the sign-in screen replaces whatever was showing.
        h.SignedOut += async () => { await h.SignOut(); Screen = new SignInVM { Note = "Please sign in again." }; };
        h.PlanEnded += async () =>
        {
            // When a plan ends the account is fetched again and routed; if that fails, the last
            // known account is locked rather than left working.
            try { Route(await h.LoadMe()); }
            catch { if (h.Me is not null) Screen = new LockVM(h.Me); }
        };
        h.Guests += OnGuests;
        h.NewKots += OnKots;
        h.Ready += OnReady;
        h.Low += OnLow;
        WatchUpdates();
    }

    public void Say(string m) => Messages.Enqueue(m);

    /// <summary>The new version is downloaded while the till is used. <c>ReadyVersion</c> turns up once, tell them.</summary>
    private void WatchUpdates()
    {
        // The updater may raise this off the UI thread, so the check is posted to the dispatcher.
        Hub.I.Updater.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(Updater.ReadyVersion))
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(MaybeSayUpdate));
        };
        // And again every twenty seconds, in case it could not be said at that moment.
        updateTick.Tick += (_, _) => MaybeSayUpdate();
        // The timer is never stopped; MaybeSayUpdate is what keeps the card from repeating.
        updateTick.Start();
    }

    public void MaybeSayUpdate()
    {
        var u = Hub.I.Updater;
        var v = u.ReadyVersion;
        // Each version is offered once: after Later, the same version is not offered again, only a
        // newer one.
        if (v is null || v == updateSaidFor || UpdateShown) return;
        // Not while a bill is open, nor before the till is up.
        if (Main is null || Main.Order is not null) return;
        ShowUpdate(v, u.ReadyNotes);
    }

    public void ShowUpdate(string version, string notes)
    {
        // Recorded before showing, so the twenty-second tick cannot raise the same card twice.
        updateSaidFor = version;
        UpdateTitle = "Wellabex Restaurant " + version + " is ready";
        UpdateNotes = string.IsNullOrWhiteSpace(notes) ? "New features and fixes are in it." : notes.Trim();
        UpdateShown = true;
    }

    [RelayCommand] private void UpdateNow() { UpdateShown = false; Hub.I.Updater.RestartNow(); }

    [RelayCommand]
    private void UpdateLater()
    {
        UpdateShown = false;
        Say("The update goes in when you close the till — or click \"Update ready\" at the top.");
    }

    private void Hear()
    {
        // Start can run again through the loading screen's retry; this keeps Notice from getting a
        // second handler and saying every message twice.
        if (heard) return;
        heard = true;
        Hub.I.Notice += m => Say(m);
    }

    public async Task Start()
    {
        Hear();
        var h = Hub.I;
        if (!h.SignedIn) { Screen = new SignInVM(); return; }
        // The cached account shows at once; the network answer then routes again over it.
        h.FromCache();
        if (h.Me is not null) Route(h.Me);
        else Screen = new LoadingVM("Opening your restaurant…");
        try { Route(await h.LoadMe()); }
        catch (ApiException e) when (e.Code == 401) { Screen = new SignInVM { Note = "Please sign in again." }; }
        catch (ApiException e)
        {
            // With nothing cached there is no screen to fall back on, so the error stays up with
            // Start as its retry.
            if (h.Me is null) { Screen = new LoadingVM(e.Message, Start); return; }
            Say(e.Offline ? "No internet — showing what this PC had. It catches up by itself." : e.Message);
        }
    }

    public void Route(Me me)
    {
        // An owner with no restaurant yet gets the one-time steps.
        if (me.Outlet is null && me.IsOwner) { Screen = new SetupVM(me); return; }

        // Both Active and Covers must hold for the till to open; otherwise the lock screen shows,
        // still with live updates started.
        if (me.Subscription.Active && me.Subscription.Covers)
        {
            // An open till is refreshed in place, not replaced.
            if (Screen is MainVM here) here.Refresh(me);
            else { Screen = new MainVM(me); Hub.I.StartLive(); }
        }
        else { Hub.I.StartLive(); Screen = new LockVM(me); }
    }

    // -- Watching ------------------------------------------------------------

    private void OnGuests(IReadOnlyList<PulseOrder> list)
    {
        foreach (var o in list)
            // An order already on show is not shown twice.
            if (!Alerts.Any(a => a.Order.Id == o.Id))
            {
                // Alerts is bound to the window, so this handler is expected on the UI thread.
                Alerts.Add(new GuestAlertVM(o));
                Notices.Show("New order from the menu · " + o.Where, o.Dishes);   // told at this PC
            }
        // The bell and flash happen once per batch, even when every order in it was already
        // showing.
        Bells.Ring("order_chime");
        Flash();
    }

    // KOTs raised elsewhere: ring in the kitchen, and print them here if this PC is set to.
    private async void OnKots(IReadOnlyList<PulseKot> list)
    {
        var hub = Hub.I;
        // Only the till open on the kitchen page rings.
        if (Main?.Page == "kitchen") Bells.Ring("kitchen_bell");
        if (!hub.Prefs.KotsFromPhones || !hub.Prefs.KotReady) return;
        // Tickets print in order; the first failure stops the rest of the batch so one bad printer
        // gives one message, not many.
        foreach (var k in list)
            try { await hub.Printer.Kot(k.AsKot()); }
            catch (Exception e) { Say($"KOT {k.No} not printed: {e.Message}"); return; }
    }

    private void OnReady(IReadOnlyList<PulseKot> list)
    {
        Bells.Ring("ready_bell");
        foreach (var k in list) Say($"KOT {k.No} is ready · {k.Where}");
    }

    private void OnLow(IReadOnlyList<PulseLow> list)
    {
        // Low stock is told only to someone allowed to see stock; a missing account counts as not
        // allowed.
        if (Hub.I.Me?.Can("stock") != true) return;
        // One item is named with its quantity; more than one is only counted, for example "Running
        // low · 3 items".
        Say(list.Count == 1
            ? $"Running low · {list[0].Name}: {Fmt.Qty(list[0].Stock)} {list[0].Unit} left"
            : $"Running low · {list.Count} items");
    }

    private static void Flash()
    {
        var w = Application.Current?.MainWindow;
        if (w is null || w.IsActive) return;            // lighting up a window in hand is silly
        Win32.Flash(new System.Windows.Interop.WindowInteropHelper(w).Handle);
    }
}
