using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wellabex.Restro.Core;

namespace Wellabex.Restro.Desktop.ViewModels;

/// <summary>The main window: who can see which page, the tabs of orders being made, and the router that shows one
/// page at a time.</summary>
internal sealed partial class MainVM : ObservableObject {
	public ObservableCollection<OrderVM> Tabs { get; } = new();

	/// <summary>Every page is kept once it has been opened, so switching to it and back wipes nothing on it.</summary>
	readonly Dictionary<string, object> pages = new();

	[NotifyPropertyChangedFor(nameof(OutletName), nameof(Who), nameof(PlanWords), nameof(PlanSoon), nameof(CanBill), nameof(CanKitchen), nameof(CanMenu),
		nameof(CanDues), nameof(CanReports), nameof(CanStock), nameof(CanSuppliers), nameof(CanStaff), nameof(NoTables), nameof(FloorName), nameof(CanQr),
		nameof(CanDigitalMenu), nameof(PartnerWords), nameof(PartnerShown))]
	[ObservableProperty] Me me;
	[ObservableProperty] string page = "floor";
	[ObservableProperty] object? pageVM;
	[ObservableProperty] int qrWaiting;
	[NotifyPropertyChangedFor(nameof(OnPage))]
	[ObservableProperty] OrderVM? order;
	[ObservableProperty] string todayWords = "";
	[ObservableProperty] bool help;
	[NotifyPropertyChangedFor(nameof(WallOn))]
	[ObservableProperty] ImageSource? wall;

	public bool OnPage => Order == null;
	public bool HasTabs => Tabs.Count > 0;
	public bool WallOn => Wall != null;

	public Hub Hub => Hub.I;
	public Updater Updater => Hub.I.Updater;

	readonly DispatcherTimer tick = new() { Interval = TimeSpan.FromSeconds(45) };

	public MainVM(Me me) {
		this.me = me;
		Tabs.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasTabs));
		ShowWall();
		// A kitchen login lands on the kitchen page; every other role starts on the floor.
		Go(me.Role == "kitchen" ? "kitchen" : "floor");
		// A KOT coming in while this page is open is read at once, not on the next 45 sec tick.
		Hub.I.Changed += OnHubChanged;
		// LoadToday fills Today and then says Changed: without this line the page has to wait for either one of those words or the next tick.
		Hub.I.PropertyChanged += OnHubProperty;
		tick.Tick += (_, _) => LoadToday();
		tick.Start();
		LoadToday();
		// The menu sits in memory, so the first bill already knows a dish's GST.
		Hub.I.LoadMenu().ContinueWith(_ => { }, TaskScheduler.Default);
		Updater.Start();
	}

	void OnHubChanged(string kind) { if (kind is "order" or "kot" or "orders" or "change") LoadToday(); }
	void OnHubProperty(object? _, System.ComponentModel.PropertyChangedEventArgs e) { if (e.PropertyName == nameof(Hub.Today)) Words(); }

	/// <summary>The page was left alone for a day or two and the plan, a partner, or what the login is allowed may have changed.</summary>
	public void Refresh(Me m) { Me = m; }

	partial void OnMeChanged(Me value) {
		// The floor is told only if it was ever opened; a floor never visited makes its tables
		// when first opened.
		if (pages.TryGetValue("floor", out var floor) && floor is FloorVM floorVm) floorVm.TablesChanged();
	}

	// ---- wallpaper ----
	public void ShowWall() { Wall = Walls.Load(Hub.I.Prefs.Wall); }

	public void SetWall(string id) {
		Hub.I.Prefs.Wall = id;
		Hub.I.Prefs.Save();
		ShowWall();
	}

	public void NextWall() {
		SetWall(Walls.Next(Hub.I.Prefs.Wall));
		ShellVM.I.Say("Wallpaper: " + Walls.NameOf(Hub.I.Prefs.Wall) + "  (Alt+W for the next)");
	}

	// ---- who and what ----
	public string OutletName => Me.Outlet?.Name ?? "Your restaurant";
	public string Who => Me.IsOwner ? Me.User.Name : Me.StaffName + " · " + Cap(Me.Role);
	public bool CanBill => Me.Can("billing");
	public bool CanKitchen => Me.Can("kot") || Me.Role == "kitchen";
	public bool CanMenu => Me.Can("menu");
	public bool CanDues => Me.Can("payments");
	public bool CanReports => Me.Can("reports") || Me.Can("expenses");
	public bool CanStock => Me.Can("stock");
	public bool CanSuppliers => Me.Can("parties") || Me.Can("purchase");
	public bool CanStaff => Me.IsOwner;
	public bool NoTables => (Me.Outlet?.TablesCount ?? 0) == 0;
	public string FloorName => NoTables ? "Orders" : "Floor";
	public bool CanQr => Me.Can("tables");
	public bool CanDigitalMenu => Me.Can("menu") || Me.Can("billing");

	public string PlanWords {
		get {
			var s = Me.Subscription;
			// A trial with 1 day or fewer left reads "last day" instead of a count.
			if (s.Trial) return s.DaysLeft > 1 ? $"Free trial: {s.DaysLeft} days left" : "Free trial: last day";
			// A paid plan is shown only in its last 15 days; at 0 days or more than 15 the words
			// are empty, and PlanSoon turns false.
			return s.DaysLeft > 0 && s.DaysLeft <= 15 ? $"Plan ends in {s.DaysLeft} days" : "";
		}
	}
	public bool PlanSoon => PlanWords.Length > 0;

	public string PartnerWords {
		get {
			var p = Me.ManagedBy;
			return p == null ? "" : $"{p.Label}  {p.Who} · +91 {p.Shown}";
		}
	}
	public bool PartnerShown => Me.ManagedBy != null;

	/// <summary>
	/// Null or empty names come back as they are; otherwise only the first letter changes, so
	/// "kitchen" gives "Kitchen".
	/// </summary>
	static string Cap(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

	async Task LoadToday() {
		await Hub.I.LoadToday();
		Words();
	}

	void Words() {
		var t = Hub.I.Today;
		TodayWords = t == null ? "" : $"Today {Fmt.Short(t.Sales)} · {t.Bills} {(t.Bills == 1 ? "bill" : "bills")}";
		QrWaiting = t?.QrOrders ?? 0;
	}

	// ---- routing ----
	[RelayCommand]
	public void Go(string to) {
		// A page is shown only with no bill in front, so the open bill is put aside before the
		// page changes.
		Order = null;
		Page = to;
		// A page model is made the first time its name is asked for and reused after that; an
		// unknown name gets a SoonVM, and that too is kept under its name.
		if (!pages.TryGetValue(to, out var vm)) {
			vm = to switch {
				"floor" => new FloorVM(this),
				"settings" => new SettingsVM(this),
				"bills" => new BillsVM(this),
				"kitchen" => new KitchenVM(),
				"menu" => new MenuVM(),
				"dues" => new DuesVM(),
				"qrorders" => new QrOrdersVM(this),
				"digitalmenu" => new DigitalMenuVM(),
				"reports" => new ReportsVM(),
				"stock" => new StockVM(),
				"suppliers" => new SuppliersVM(),
				"staff" => new StaffVM(),
				_ => new SoonVM(Cap(to), "This page is being built right now — it appears here in a few minutes.")
			};
			pages[to] = vm;
		}
		PageVM = vm;
		// Load runs on every visit, not only the first, so a kept page shows fresh data each time
		// it comes to the front.
		if (vm is QrOrdersVM qrOrders) qrOrders.Load();
		if (vm is DigitalMenuVM digitalMenu) digitalMenu.Load();
		if (vm is FloorVM floorVm) floorVm.Load();
		if (vm is BillsVM billsVm) billsVm.Load();
		if (vm is KitchenVM kitchenVm) kitchenVm.Load();
		if (vm is DuesVM duesVm) duesVm.Load();
		if (vm is ReportsVM reportsVm) reportsVm.Load();
		if (vm is StockVM stockVm) stockVm.Load();
		if (vm is SuppliersVM suppliersVm) suppliersVm.Load();
		if (vm is StaffVM staffVm) staffVm.Load();
		if (vm is MenuVM menuVm) menuVm.Opened(); // 0 dishes and an owner opens in the Excel upload
	}

	// ---- tabs ----
	public void OpenOrder(string id) {
		// One tab per order id: opening an order already in a tab brings that tab forward rather
		// than adding a second.
		var have = Tabs.FirstOrDefault(t => t.OrderId == id);
		if (have == null) { have = new OrderVM(this, id); Tabs.Add(have); }
		Order = have;
	}

	public void CloseOrder(OrderVM tab, string? message = null) {
		// Closing runs before the tab leaves the list, while the tab is still whole.
		tab.Closing();
		Tabs.Remove(tab);
		// Only the bill in front sends the view back to the page; closing a tab in the background
		// leaves the shown bill where it is.
		if (Order == tab) Order = null; // back to the page
		if (!string.IsNullOrEmpty(message)) ShellVM.I.Say(message);
		(PageVM as FloorVM)?.Load(); // and what sits where has changed
	}

	/// <summary>Leaving the business: every bill that is not held is released, and the next login finds nothing in the tab bar.</summary>
	public void DropAllTabs() {
		// A copy is walked so that Closing can touch Tabs without breaking the loop; Clear then
		// empties the list in one change.
		foreach (var tab in Tabs.ToList()) tab.Closing();
		Tabs.Clear();
		Order = null;
		(PageVM as FloorVM)?.Load();
	}

	public void ShowPage() {
		Order = null;
		(PageVM as FloorVM)?.Load(); // back from a bill and the grid shows the table cleared, not as before
	}

	[RelayCommand] void ShowTab(OrderVM tab) { Order = tab; } // clicking a tab shows that open bill
	[RelayCommand] void ShowFloor() { Go("floor"); }
	[RelayCommand] void CloseTab(OrderVM tab) { tab.AskClose(); }

	/// <summary>Steps through the Floor page and the open bills, forwards or backwards.</summary>
	public void NextTab(int by) {
		// With no bills there is nothing to step to, and the page stays as it is.
		if (Tabs.Count == 0) return;
		// The list is built afresh on every call, so a tab closed or opened since the last step is
		// already counted; an Order not among the tabs gives IndexOf -1 and the step starts from
		// there.
		var cycle = new List<OrderVM?>{ null }; cycle.AddRange(Tabs); // the Floor page at 0
		// Wraps the index into 0..Count-1 for either sign of by: with the Floor page and 3 bills
		// (Count 4), on Floor (0) and by -1, (0-1)%4 is -1, +4 is 3, %4 is 3, the last bill.
		int at = ((cycle.IndexOf(Order) + by) % cycle.Count + cycle.Count) % cycle.Count;
		if (cycle[at] == null) { ShowPage(); return; } // the Floor page
		Order = cycle[at];
	}

	/// <summary>The n-th open bill, counted from 1; the Floor page is not in this count.</summary>
	public void TabNo(int n) { if (n >= 1 && n <= Tabs.Count) Order = Tabs[n - 1]; }

	/// <summary>How many dishes sit in the carts of the open bills.</summary>
	public int Unsent => Tabs.Sum(t => t.Cart.Count);

	/// <summary>The help sheet over whatever page is in front.</summary>
	[RelayCommand] void ToggleHelp() { Help = !Help; }

	/// <summary>A new counter, takeaway or delivery bill from anywhere.</summary>
	[RelayCommand] Task QuickBill() => Start("counter");
	[RelayCommand] Task Takeaway() => Start("takeaway");
	[RelayCommand] Task Delivery() => Start("delivery");

	async Task Start(string kind) {
		// An offline failure falls back to a bill made on this PC; any other API error is only
		// shown, and no tab opens.
		try { OpenOrder((await Hub.I.Api.OpenOrder(kind, null, 0, null, "")).Id); }
		catch (ApiException e) when (e.Offline) { OpenOffline(kind); }
		catch (ApiException e) { ShellVM.I.Say(e.Message); }
	}

	public void OpenOffline(string kind) {
		// An offline bill needs the menu already in memory, so without it nothing is opened.
		if (Hub.I.Menu == null) { ShellVM.I.Say("No internet, and this PC has not loaded the menu yet: a bill cannot be made until the line is back."); return; }
		var o = Hub.I.Offline.Open(kind, "");
		OpenOrder(o.Id);
		ShellVM.I.Say("No internet: this bill is made on this PC, and goes to Wellabex by itself when the line is back.");
	}

	// ---- the corner ----
	[RelayCommand] void RestartToUpdate() { Updater.RestartNow(); }

	/// <summary>Bills made without the internet that Wellabex would not take are listed with their reasons; once they are put right
	/// they can be tried again, and then everything waiting is sent.</summary>
	[RelayCommand]
	async Task OfflineBills() {
		var h = Hub.I;
		// Only bills holding an error are listed; bills waiting with no error go out with the send
		// below without asking.
		var held = h.Offline.Waiting.Where(b => b.Error.Length > 0).ToList();
		if (held.Count > 0) {
			var lines = string.Join("\n", held.Select(b => $"• {b.BillNo} — {Fmt.Rupees(b.Total)}, {Fmt.Day(b.At)} {Fmt.Time(b.At)}: {b.Error}"));
			if (System.Windows.MessageBox.Show($"Wellabex did not take these bills made without the internet:\n\n{lines}\n\nPut it right (the owner can raise a login's discount limit in Staff), then try again. Try again now?",
				"Bills made offline", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes) return;
			// Bills are put back in line only after a Yes; with No the method returns and nothing
			// is sent.
			h.Offline.RetryAll();
		}
		await h.SendOffline();
		// A count still above zero after the send is taken as the line still being down.
		if (h.OfflineWaiting > 0) ShellVM.I.Say("Still no internet: the bills go by themselves when it is back.");
	}

	[RelayCommand]
	async Task SignOut() {
		// The timer stops first so no tick loads today's sales across the sign-out, and the hub lets
		// go of this screen, which the next login replaces.
		tick.Stop();
		Hub.I.Changed -= OnHubChanged;
		Hub.I.PropertyChanged -= OnHubProperty;
		await Hub.I.SignOut();
		ShellVM.I.Screen = new SignInVM { Note = "Signed out." };
	}
}
