using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using Wellabex.Restro.Core;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Wellabex.Restro.Desktop;

/// One place that knows about the network and the live line. The screens watch one thing, "Changed", and
/// ask for what they need again. They never know about sockets or tokens.
internal sealed partial class Hub : ObservableObject
{
    /// <summary>
    /// Set once by Init and never replaced, so every screen shares one instance. Reading it before
    /// Init gives null despite the type.
    /// </summary>
    public static Hub I { get; private set; } = null!;

    /// <summary>
    /// Both counts feed OfflineWords and OfflineShown, so each change must raise those too or the
    /// chip goes stale.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(OfflineWords), nameof(OfflineShown))] private int offlineWaiting;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(OfflineWords), nameof(OfflineShown))] private int offlineRefused;
    public bool OfflineShown => OfflineWaiting > 0 || OfflineRefused > 0;

    /// <summary>
    /// Refused bills win over waiting ones: with 2 refused and 5 waiting the chip reads "2 offline
    /// bills not taken".
    /// </summary>
    public string OfflineWords => OfflineRefused > 0
        ? $"{OfflineRefused} offline {(OfflineRefused == 1 ? "bill" : "bills")} not taken"
        : OfflineWaiting > 0
            ? $"{OfflineWaiting} offline {(OfflineWaiting == 1 ? "bill" : "bills")} to send"
            : "";

    private bool sending;
    [ObservableProperty] private Me? me;
    [ObservableProperty] private MenuData? menu;
    [ObservableProperty] private bool liveUp;

    // The view gives its own http handler here, the same way the phone app can be given one. "Demo"
    // means we pretend, we never send a sign-in.
    public static bool Demo { get; private set; }
    /// <summary>
    /// Only the first call builds the hub; a later call still changes Demo and Prefs.Frozen but
    /// keeps the first hub's tokens and handler.
    /// </summary>
    public static void Init(HttpMessageHandler? demo = null)
    {
        Demo = demo != null;
        Prefs.Frozen = Demo;   // the demo never writes prefs
        I ??= new Hub(demo);
    }

    /// Where the tokens go. On a real screen they are sealed; the demo keeps its tokens in memory,
    /// they are never real.
    public ITokenStore Tokens { get; }
    public Prefs Prefs { get; }
    public RestroApi Api { get; }
    public Printer Printer { get; }
    public LiveLine Live { get; }
    public Pulser Pulse { get; }
    public OfflineOrders Offline { get; }

    public event Action<string>? Notice;       // a short line someone should see (plan ended, signed out)
    public event Action<string>? Changed;      // a kind of thing changed, on any screen: "kot", "bill", "table", "order"

    // What the pulse saw, passed on to whichever screen is listening.
    public event Action<IReadOnlyList<PulseOrder>>? Guests;        // new guests waiting to be seated
    public event Action<IReadOnlyList<PulseKot>>?   NewKots;       // bell/tablet slips with no KOT yet
    public event Action<IReadOnlyList<PulseKot>>?   Ready;         // paper tickets that went up kitchen
    public event Action<IReadOnlyList<PulseLow>>?   Low;           // items that have run out, or nearly
    // The app knows its own build (it has to, to decide whether to update).
    public Updater Updater { get; } = new();
    public event Action? SignedOut;            // tokens and all were dead: the sign-in screen again
    public event Action? PlanEnded;

    public bool SignedIn => !string.IsNullOrEmpty(Tokens.Access);

    private readonly DispatcherTimer sendTick = new() { Interval = TimeSpan.FromSeconds(30) };
    private Hub(HttpMessageHandler? demo)
    {
        // The demo saves placeholder tokens so SignedIn is true and the screens open without a
        // sign-in.
        if (demo != null) { Tokens = new MemoryTokens(); Tokens.Save("demo", "demo"); Prefs = new Prefs(); }
        else { Tokens = new SealedTokens(); Prefs = Prefs.Load(); }
        Bells.On = Prefs.Sounds && demo == null;   // the demo stays quiet
        Api = new RestroApi(Tokens, demo) { AppVersion = Updater.Version };
        Printer = new Printer(Prefs, () => logo);
        Live = new LiveLine(Api, demo);
        Pulse = new Pulser(Api);
        // A null path in the demo means the queue has no file behind it.
        Offline = new OfflineOrders(demo != null ? null : Paths.Of("offline.json"))
        {
            Outlet = () => Me?.Outlet,
            Menu = () => Menu,
            Who = () => Me == null ? ("", null) : (Me.IsOwner ? Me.User.Name : Me.StaffName, Me.DiscountMax),
            OwnerId = () => Me?.User.Uid ?? "",  // scopes the queue file per owner, so accounts on the same screen do not share one
        };
        // The api is given the queue here, after the queue's lambdas are set, so anything it hands
        // over can already read Me and Menu.
        Api.Offline = Offline;
        // The chip turns orange when a bill is sitting unsent, so someone who never opens Today can see
        // this screen does not have it yet.
        Offline.Changed += () => Ui(Counted);
        // A short timer tries the queued bills again every half minute.
        sendTick.Tick += (_, _) => SendOffline();
        sendTick.Start();
        Api.SignedOut += () => Ui(() => { Notice?.Invoke("Signed out: please sign in again."); SignedOut?.Invoke(); });
        Api.PlanEnded += () => Ui(() => { Notice?.Invoke("The plan has ended."); PlanEnded?.Invoke(); });

        // When the live line comes back, whatever is queued is sent.
        Live.StateChanged += up =>
        {
            // Set before the UI hop so the pulser knows the line state at once, not after the
            // dispatcher gets to it.
            Pulse.LineUp = up;
            // LiveUp and the resend run on the UI thread, the same thread the timer uses, so the
            // sending flag is only touched from one thread.
            Ui(() => { LiveUp = up; if (up) SendOffline(); });
        };
        Live.Poked += (kind, _) => { Pulse.Poke(); Ui(() => Changed?.Invoke(kind)); };

        // Everything here goes back to the UI thread, because WPF gets very unhappy if views are
        // touched on the wrong thread.
        Pulse.Guests += g => Ui(() => Guests?.Invoke(g));
        Pulse.NewKots += k => Ui(() => NewKots?.Invoke(k));
        Pulse.Ready += k => Ui(() => Ready?.Invoke(k));
        Pulse.Low += l => Ui(() => Low?.Invoke(l));
    }

    /// <summary>
    /// Counted writes bound properties, so outside the constructor's callbacks it must be called on
    /// the UI thread.
    /// </summary>
    private void Counted() { var c = Offline.Count(); OfflineWaiting = c.Waiting; OfflineRefused = c.Refused; }

    /// Say that something changed. The printers and sockets go through here so that each screen only
    /// has to listen once.
    public void Tell(string kind) => Ui(() => Changed?.Invoke(kind));

    public static void Ui(Action a)
    {
        var d = System.Windows.Application.Current?.Dispatcher;
        // With no application, or already on the UI thread, the action runs at once; otherwise it
        // is queued and this returns before it runs.
        if (d == null || d.CheckAccess()) a(); else d.BeginInvoke(a);
    }

    // The logo, kept in memory rather than read from disk. Null until /me has landed once.
    public byte[]? LogoBytes => logo;

    /// What was signed in with last time the screen started. Not the same thing as signed in: the
    /// tokens might be dead by now and the first call will find out, but until then the app opens where
    /// you left it instead of putting a login box in front of someone.
    public void FromCache()
    {
        if (Demo) return;
        var a = JsonFile.Load<MeAnswer>("me.json");
        // Learn runs on the cached outlet too, so bills queued before the first /me still follow
        // the last known series.
        if (a.Me is { } me) { Me = me; Learn(me); }
        var m = JsonFile.Load<MenuAnswer>("menu.json");
        // A cached menu with no items is ignored, leaving Menu as it was.
        if (m.Items.Count > 0) Menu = new MenuData { Categories = m.Categories, Items = m.Items };
    }

    public async Task<Me> LoadMe()
    {
        var me = await Api.GetMe();
        Me = me;
        Learn(me);
        Counted();   // the numbering moved, so the chip must say so
        if (Demo) return me;
        JsonFile.Save("me.json", new MeAnswer { Success = true, Me = me });
        // Not awaited: the logo loads in the background and /me returns without waiting for it.
        FetchLogo(me);
        return me;
    }

    /// Used when a fresh "me" arrived from elsewhere: what is in memory is wrong.
    public void Keep(Me m)
    {
        Me = m;
        Learn(m);
        if (!Demo) JsonFile.Save("me.json", new MeAnswer { Success = true, Me = m });
    }

    // The outlet's bill series, so queued bills are numbered after it.
    private void Learn(Me m)
    {
        var o = m.Outlet;
        if (o != null) Offline.LearnSeries(o.BillPrefix, o.BillSeq);
    }

    public async Task<MenuData> LoadMenu()
    {
        var m = await Api.GetMenu();
        Menu = m;
        if (!Demo) JsonFile.Save("menu.json", new MenuAnswer { Success = true, Categories = m.Categories, Items = m.Items });
        return m;
    }

    /// Today's sales and what to watch. A failure leaves the previous figures showing.
    [ObservableProperty] private Today? today;
    /// <summary>
    /// Every failure is swallowed, whatever its kind.
    /// </summary>
    public async Task LoadToday() { try { Today = await Api.GetToday(); } catch { } }

    /// <summary>
    /// Anything starting "http" is taken as a full address; "menu/x" and "/menu/x" both get one
    /// slash before them.
    /// </summary>
    public string Url(string path) =>
        path.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? path : "https://restaurant-billing.example" + (path.StartsWith('/') ? path : "/" + path);

    // A separate client with no token, only for pictures.
    private static readonly HttpClient Pictures = new() { Timeout = TimeSpan.FromSeconds(20) };

    // The network is only talked to when the outlet's logo has changed.
    private byte[]? logo;
    private string? logoOf;
    private async Task FetchLogo(Me m)
    {
        var p = m.Outlet?.Logo ?? "";
        if (string.IsNullOrWhiteSpace(p)) { logo = null; logoOf = null; return; }
        // The network is skipped only when the same path already has bytes; a failed fetch leaves
        // logoOf unchanged, so it is tried again next time.
        if (p == logoOf && logo != null) return;
        try { logo = await Pictures.GetByteArrayAsync(Url(p)); logoOf = p; }
        catch (Exception e) { Log.Write("logo not fetched", e); } // the slip keeps the words, which is the whole point
    }

    public void StartLive() { Live.Start(); Pulse.Start(); }

    public async Task StopLive()
    {
        await Live.Stop();
        await Pulse.DisposeAsync();
    }

    /// What the grid has to reflect after a successful sign-in.
    public void SignedInNow() => Ui(() => OnPropertyChanged(nameof(SignedIn)));

    public async Task SignOut()
    {
        // Kept before Clear so logout can still name the session being ended.
        var a = Tokens.Access;
        var r = Tokens.Refresh;
        // Cleared first, so nothing started after this point goes out with the old tokens.
        Tokens.Clear();
        await StopLive();
        Me = null;
        Menu = null;
        Today = null;   // yesterday's watch list must not sit behind the next sign-in
        JsonFile.Delete("me.json");
        JsonFile.Delete("menu.json");
        // Not awaited; the local sign-out is done whatever logout returns.
        Api.Logout(a, r);
    }
}
