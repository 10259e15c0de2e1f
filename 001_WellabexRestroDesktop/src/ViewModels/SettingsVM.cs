using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wellabex.Restro.Core;

namespace Wellabex.Restro.Desktop.ViewModels;

/// <summary>
/// The settings page: this till's printers, bill, screen, wallpaper and sounds, and the
/// restaurant's tables, UPI and data.
/// </summary>
internal sealed partial class SettingsVM : ObservableObject
{
	private readonly MainVM main;

	public SettingsVM(MainVM main)
	{
		this.main = main;

		// The plan, the trial days and the outlet can change while this runs — the
		// renew step, the owner signing in again — and this page reads them off
		// hub.Me.
		Hub.I.PropertyChanged += (_, e) =>
		{
			// Only a change to Me matters here: every name in the list below reads its value from
			// Me, so each is raised again when the signed-in record is replaced.
			if (e.PropertyName != nameof(Hub.Me)) return;
			foreach (string p in new[]
			{
				nameof(Me), nameof(Plan), nameof(Partner), nameof(IsManaged), nameof(CanRenew), nameof(DataHelp)
			}) OnPropertyChanged(p);
		};

		// lastPage is static, so it outlives this view model and a new Settings opens on the page
		// last shown. An id that matches none of Pages falls back to the first page.
		page = Pages.FirstOrDefault(p => p.Id == lastPage) ?? Pages[0];

		Bill = new PrinterVM(P.Bill, Save);
		Kot = new PrinterVM(P.Kot, Save);
		Bill.List();
		Kot.List();

		kotOwn = P.KotOwn;
		autoBill = P.AutoBill;
		autoKot = P.AutoKot;
		kotsFromPhones = P.KotsFromPhones;
		drawer = P.Drawer;
		copies = P.Copies;
		design = P.Design;
		footer = P.Footer;
		logo = P.Logo;
		tagline = P.Tagline;
		showAddress = P.ShowAddress;
		showPhone = P.ShowPhone;
		showFssai = P.ShowFssai;
		showCustomer = P.ShowCustomer;
		showNotes = P.ShowNotes;
		showChange = P.ShowChange;
		showBy = P.ShowBy;
		// Anything other than "small" or "large" shows as "normal", the same rule
		// OnTextSizeChanged writes back.
		textSize = P.TextSize is "small" or "large" ? P.TextSize : "normal";
		sounds = P.Sounds;       // this till's own choice — the phones don't have one
		// Only 2 to 8 dishes a row is kept as a number. Any other stored value shows as "0", which
		// lets the screen choose.
		dishColumns = P.DishColumns is >= 2 and <= 8 ? P.DishColumns.ToString(System.Globalization.CultureInfo.InvariantCulture) : "0";
		// A restaurant without an outlet gets empty UPI fields rather than null.
		upi = Me.Outlet?.Upi ?? "";
		upiName = Me.Outlet?.UpiName ?? "";

		Bill.PropertyChanged += (_, e) =>
		{
			// The preview depends on the bill printer's paper, width, kind, mode and columns, so a
			// change to any of them redraws it.
			if (e.PropertyName is nameof(PrinterVM.Paper) or nameof(PrinterVM.Wide512)
				or nameof(PrinterVM.Kind) or nameof(PrinterVM.Mode) or nameof(PrinterVM.Cols))
				Draw();
		};

		FillWalls();
		Draw();
		Opened(Page.Id);
	}

	public IReadOnlyList<SettingsPage> Pages { get; } =
	[
		new("billprinter", "Bill printer", "printer", "The printer bills come out of — USB, the network or any printer's driver — and how it prints."),
		new("kotprinter", "Kitchen printer", "kitchen", "KOTs on a printer of the kitchen's own."),
		new("printing", "Printing", "auto", "What prints by itself, the copies, the cash drawer."),
		new("bill", "The bill", "bill", "Its design, what it shows, the type's size, the logo — as the roll will print it."),
		new("screen", "Billing screen", "menu", "How many dishes a row — their cards and photos take the size."),
		new("tables", "Tables", "table", "With tables or without; how many, and each table's name, area and seats."),
		new("upi", "UPI", "qr", "The QR on the bill and on the pay screen."),
		new("wall", "Wallpaper", "gallery", "Behind the floor and the order screen."),
		new("sounds", "Sounds", "sound", "The rings for orders, tickets and dishes ready."),
		new("account", "Account", "user", "Who is signed in, the plan, signing out."),
		new("data", "Your data", "erase", "Clear the test bills, or delete all the data — the owner's alone."),
		new("updates", "Updates", "update", "This till's version, and its folder.")
	];

	// Tables: the owner names them, groups them into areas, and says how many seats
	// each holds. Changes go in one go — one Save for all of them.
	public ObservableCollection<TableRowVM> TableRows { get; } = [];
	[ObservableProperty] private string tableCount = "8";
	[ObservableProperty] private string tablesSaid = "";
	[ObservableProperty] private bool tablesBusy;

	// Clear test data (owner only, on its page): the sales on their own, or everything.
	[ObservableProperty, NotifyPropertyChangedFor(nameof(DataHead), nameof(DataButton), nameof(Word), nameof(WordHint),
		nameof(NumbersWarn), nameof(DataReady))]
	private string dataMode = "sales";     // sales | all
	public System.Collections.ObjectModel.ObservableCollection<string> DataGone { get; } = [];
	public System.Collections.ObjectModel.ObservableCollection<string> DataStays { get; } = [];
	[ObservableProperty, NotifyPropertyChangedFor(nameof(NumbersWords), nameof(NumbersWarn))]
	private bool restartNumbers = true;
	[ObservableProperty, NotifyPropertyChangedFor(nameof(DataReady))] private string dataPassword = "";
	[ObservableProperty, NotifyPropertyChangedFor(nameof(DataReady))] private string dataWord = "";
	[ObservableProperty] private string dataSaid = "";
	[ObservableProperty] private string dataPasswordSaid = "";
	[ObservableProperty] private string dataCounting = "";
	[ObservableProperty] private DataCounts? counts;
	[ObservableProperty, NotifyPropertyChangedFor(nameof(DataReady))] private bool dataWorking;

	private Prefs P => Hub.I.Prefs;

	private void Save() => P.Save();

	// The line under the title says what the page is about — and which part of it
	// is shared with the restaurant.
	public string PageNote => Page?.Id is "tables" or "upi" or "data"
		? "Kept on Wellabex: the phones and every till share it."
		: "This PC's own — kept here, not on the phone.";

	// ----- who's signed in, and the plan
	public Me Me => Hub.I.Me ?? main.Me;
	public string Who => Me.IsOwner ? Me.User.Name + " · owner" : Me.StaffName + " · " + Me.Role;
	public string Phone => Me.User.Phone;
	public string Outlet => Me.Outlet?.Name ?? "";
	public string Plan => Me.Subscription.Trial
		? $"Free trial · {Me.Subscription.DaysLeft} days left"
		: !Me.Subscription.Active
			? "Plan ended"
			: (string.IsNullOrWhiteSpace(Me.Subscription.Name) ? "Wellabex Restro plan" : "Wellabex Restro · " + Me.Subscription.Name)
				+ " · ends " + Fmt.Day(Me.Subscription.EndDate);
	public bool IsOwner => Me.IsOwner;
	public Managed? Partner => Me.ManagedBy;
	public bool IsManaged => Me.ManagedBy is not null;
	public bool CanRenew => Me.IsOwner && Me.ManagedBy is null;
	public string DataHelp => Me.ManagedBy is { } m
		? $"A copy is kept on Wellabex's server first. If you clear by mistake, write to {m.Who} on WhatsApp +91 {m.Shown}."
		: "A copy is kept on Wellabex's server first. If you clear by mistake, write to us on WhatsApp +91 90000 12345.";
	public string Version => "Version " + Updater.Version;

	// ----- bill + kitchen
	public PrinterVM Bill { get; }
	public PrinterVM Kot { get; }

	[ObservableProperty, NotifyPropertyChangedFor(nameof(PageNote))] private SettingsPage page;
	private static string lastPage = "billprinter";

	[ObservableProperty] private bool kotOwn;
	[ObservableProperty] private bool autoBill;
	[ObservableProperty] private bool autoKot;
	[ObservableProperty] private bool kotsFromPhones;
	[ObservableProperty] private bool drawer;
	[ObservableProperty] private int copies;
	[ObservableProperty] private string design = null!;
	[ObservableProperty] private string footer = null!;    // prints on the paper: never null
	[ObservableProperty] private bool logo;
	[ObservableProperty] private string tagline = null!;
	[ObservableProperty] private bool showAddress;
	[ObservableProperty] private bool showPhone;
	[ObservableProperty] private bool showFssai;
	[ObservableProperty] private bool showCustomer;
	[ObservableProperty] private bool showNotes;
	[ObservableProperty] private bool showChange;
	[ObservableProperty] private bool showBy;
	[ObservableProperty] private string textSize = null!;
	[ObservableProperty] private bool sounds;
	[ObservableProperty] private System.Windows.Media.Imaging.BitmapSource? preview;

	partial void OnPageChanged(SettingsPage? oldValue, SettingsPage? newValue)
	{
		if (newValue is not null)
		{
			// The page is recorded before its server load starts, so reopening Settings lands on
			// it even if that load fails.
			lastPage = newValue.Id;   // remembered: Settings opens on it next time
			Opened(newValue.Id);      // what a page asks of the server as you open it
		}
		// The right pane is never left empty: a cleared choice puts the last page back.
		else if (oldValue is not null)
			System.Windows.Application.Current.Dispatcher.InvokeAsync(() => Page = oldValue);
	}
	partial void OnKotOwnChanged(bool value) { P.KotOwn = value; Save(); }
	partial void OnAutoBillChanged(bool value) { P.AutoBill = value; Save(); }
	partial void OnAutoKotChanged(bool value) { P.AutoKot = value; Save(); }
	partial void OnKotsFromPhonesChanged(bool value) { P.KotsFromPhones = value; Save(); }
	partial void OnDrawerChanged(bool value) { P.Drawer = value; Save(); }
	/// <summary>
	/// Copies are stored only as 1, 2 or 3: 0 becomes 1 and 5 becomes 3.
	/// </summary>
	partial void OnCopiesChanged(int value) { P.Copies = Math.Clamp(value, 1, 3); Save(); }
	partial void OnDesignChanged(string value)
	{
		P.Design = value;
		Save();
		Draw();
	}
	partial void OnFooterChanged(string value)
	{
		P.Footer = value ?? "";
		Save();
		Draw();
	}
	partial void OnLogoChanged(bool value)
	{
		P.Logo = value;
		Save();
		Draw();
	}
	partial void OnTaglineChanged(string value)
	{
		P.Tagline = value ?? "";
		Save();
		Draw();
	}
	partial void OnShowAddressChanged(bool value) { P.ShowAddress = value; Save(); Draw(); }
	partial void OnShowPhoneChanged(bool value) { P.ShowPhone = value; Save(); Draw(); }
	partial void OnShowFssaiChanged(bool value) { P.ShowFssai = value; Save(); Draw(); }
	partial void OnShowCustomerChanged(bool value) { P.ShowCustomer = value; Save(); Draw(); }
	partial void OnShowNotesChanged(bool value) { P.ShowNotes = value; Save(); Draw(); }
	partial void OnShowChangeChanged(bool value) { P.ShowChange = value; Save(); Draw(); }
	partial void OnShowByChanged(bool value) { P.ShowBy = value; Save(); Draw(); }
	partial void OnTextSizeChanged(string value)
	{
		// Same rule as the constructor: any other value is saved as "normal".
		P.TextSize = value is "small" or "large" ? value : "normal";
		Save();
		Draw();
	}
	partial void OnSoundsChanged(bool value)
	{
		P.Sounds = value;
		Bells.On = value;
		Save();
		// Ring only when sounds are switched on, as a sample. Turning them off stays silent.
		if (value) Bells.Ring("order_chime");   // the one to test it by
	}

	/// <summary>How many dishes a row on the billing screen — 0 lets the screen say.</summary>
	[ObservableProperty] private string dishColumns = "0";
	partial void OnDishColumnsChanged(string value)
	{
		// Text that isn't a number, or is outside 2 to 8, is saved as 0. For example "10" saves 0,
		// and the message then reads "by the screen".
		P.DishColumns = int.TryParse(value, out int c) && c is >= 2 and <= 8 ? c : 0;
		Save();
		ShellVM.I.Say(P.DishColumns == 0 ? "Dishes a row: by the screen" : $"{P.DishColumns} dishes a row on the billing screen");
	}

	[RelayCommand] private void Copy1() => Copies = 1;
	[RelayCommand] private void Copy2() => Copies = 2;
	[RelayCommand] private void Copy3() => Copies = 3;
	[RelayCommand] private void Pick(string d) => Design = d;

	/// <summary>The preview, as the roll will print it: a sample receipt with the
	/// restaurant's own details and GST.</summary>
	private void Draw()
	{
		try
		{
			// Before an outlet exists, the preview still draws under a placeholder name.
			Outlet o = Me.Outlet ?? new Outlet { Name = "Your restaurant" };
			BillTotals t = new()
			{
				Food = 560, Taxable = 560, Mode = o.GstMode,
				Tax = o.GstMode == "exclusive" ? 28 : 0,
				ByRate = [new GstRow { Rate = 5, Taxable = 560, Tax = 28, Cgst = 14, Sgst = 14 }],
				Cgst = o.GstMode == "exclusive" ? 14 : 0,
				Sgst = o.GstMode == "exclusive" ? 14 : 0,
				GrandTotal = o.GstMode == "exclusive" ? 588 : 560,
				Lines =
				[
					new BillLine { Name = "Paneer Tikka", Variant = "Full", Qty = 1, Price = 260, Amount = 260 },
					new BillLine { Name = "Dal Makhani", Qty = 1, Price = 180, Amount = 180, Notes = "less spicy" },
					new BillLine { Name = "Butter Naan", Qty = 4, Price = 30, Amount = 120 }
				],
				BillNo = "RB0042",
				Payment = new Payment { Method = "cash", Received = 600, Change = 600 - (o.GstMode == "exclusive" ? 588 : 560) },
				At = Fmt.NowIso(),
				Kind = "dine",
				TableNo = 3,
				OrderNo = 18,
				Customer = new OrderCustomer { Name = "Anjali", Phone = "9876500000" },
				By = Me.IsOwner ? Me.User.Name : Me.StaffName
			};
			// The picture is laid out for the bill printer's current link, which is why printer
			// changes redraw it.
			Preview = Hub.I.Printer.Picture(Hub.I.Printer.BillBlocks(o, t, "Table 3"), Bill.Link, bill: true);
		}
		catch (Exception x) { Log.Write("bill preview", x); }
	}

	// ----- wallpaper: this till's picture
	public ObservableCollection<WallTile> WallTiles { get; } = [];
	[ObservableProperty] private string wallStatus = "";

	private void FillWalls()
	{
		WallTiles.Clear();
		foreach (Walls.Wall w in Walls.Presets)
			WallTiles.Add(new WallTile(w.Id, w.Name, Thumb(w.Pack), this));
		if (Walls.HasOwn)
			WallTiles.Add(new WallTile("own", "Your picture", Walls.Load("own"), this));
		WallTiles.Add(new WallTile("plain", "Plain", null, this));
		// Only the tile whose id matches the saved wallpaper is marked as on.
		foreach (WallTile t in WallTiles) t.On = t.Id == P.Wall;
	}

	private static System.Windows.Media.ImageSource? Thumb(string? pack)
	{
		if (pack is null) return null;
		try
		{
			var b = new System.Windows.Media.Imaging.BitmapImage();
			b.BeginInit();
			b.UriSource = new Uri(pack);
			// Decoding at 320 pixels wide keeps the thumbnails small in memory, whatever the size
			// of the source file.
			b.DecodePixelWidth = 320;
			b.EndInit();
			// A frozen bitmap can't change afterwards and can be shared by the tiles.
			b.Freeze();
			return b;
		}
		catch { return null; }
	}

	public void PickWall(string id)
	{
		main.SetWall(id);
		foreach (WallTile t in WallTiles) t.On = t.Id == id;
		WallStatus = Walls.NameOf(id) + " — on the floor now.";
	}

	[RelayCommand]
	private void UploadWall()
	{
		Microsoft.Win32.OpenFileDialog d = new()
		{
			Title = "Your wallpaper",
			Filter = "Pictures|*.jpg;*.jpeg;*.png;*.bmp"
		};
		if (d.ShowDialog() != true) return;
		try
		{
			Walls.SetOwn(d.FileName);
			// The list is rebuilt so the "Your picture" tile appears after the first upload, and
			// only then is it picked.
			FillWalls();
			PickWall("own");
		}
		catch (Exception x) { WallStatus = "That picture could not be read: " + x.Message; }
	}

	// ----- UPI: the QR on the bill and the pay screen, one for the whole
	// restaurant — so it's saved to the restaurant, not this till.
	[ObservableProperty] private string upi = "";
	[ObservableProperty] private string upiName = "";
	[ObservableProperty] private string upiStatus = "";

	[RelayCommand]
	private async Task SaveUpi()
	{
		// The ID is trimmed and lower-cased before checking. An empty ID skips the check and
		// removes the QR.
		string v = Upi.Trim().ToLowerInvariant();
		if (v.Length > 0 && !Wellabex.Restro.Core.Upi.Valid(v)) { UpiStatus = "A UPI ID looks like name@bank (cafe@okaxis)."; return; }
		try
		{
			Me me = await Hub.I.Api.SaveUpi(v, UpiName.Trim());
			// Both holders of Me get the server's answer, so the bill and the pay screen see the
			// new QR.
			Hub.I.Keep(me);
			main.Me = me;
			UpiStatus = v.Length == 0 ? "UPI ID removed: bills print without a QR." : "Saved — bills and the pay screen show this QR.";
		}
		catch (ApiException x) { UpiStatus = x.Message; }
	}

	// ----- updates: "check now", "restart now" and knowing what's running.
	public Updater Updater => Hub.I.Updater;
	[RelayCommand] private Task CheckUpdate() => Updater.Check();
	[RelayCommand] private void Restart() => Updater.RestartNow();

	// Opens this till's own folder.
	[RelayCommand] private void OpenLogs()
	{
		try { Process.Start(new ProcessStartInfo(Paths.Root) { UseShellExecute = true }); }
		catch { }
	}

	// Leave this till: the main window's own sign-out.
	[RelayCommand] private Task SignOut() => main.SignOutCommand.ExecuteAsync(null);

	// WhatsApp to the partner who manages this restaurant's plan.
	[RelayCommand] private void WhatsAppPartner()
	{
		if (Partner is { } p) Win32.Open(p.WhatsApp);
	}

	[RelayCommand]
	private async Task Renew()
	{
		// A restaurant run by a partner, or a staff login, can't renew from here.
		if (!CanRenew) return;
		if (!await Views.RenewWindow.Run(System.Windows.Application.Current.MainWindow)) return;   // they paid (or it's confirmed)
		// The plan changed: load it again.
		Me me = await Hub.I.LoadMe();
		main.Me = me;
		OnPropertyChanged(nameof(Plan));
		ShellVM.I.Say("Plan renewed — thank you.");
	}

	// ----- tables -------------------------------------------------------

	public string WithTablesWords => WithTables
		? "The floor shows every table; a table's order is opened from it."
		: "No tables: the floor is Quick bill, Takeaway and Delivery, and the orders running.";
	[NotifyPropertyChangedFor(nameof(WithTablesWords))]
	[ObservableProperty] private bool withTables;
	/// <summary>
	/// Without this flag, setting WithTables from the server's record would run SwitchTables and
	/// save again.
	/// </summary>
	private bool tablesQuiet;      // true while TablesFromMe flips the two from outside: that's not a user's change

	partial void OnWithTablesChanged(bool value)
	{
		if (tablesQuiet) return;
		SwitchTables(value);
	}

	private void TablesFromMe()
	{
		int n = Me.Outlet?.TablesCount ?? 0;
		// The flag must be cleared after both fields are set, or the user's next toggle would be
		// ignored.
		tablesQuiet = true;
		WithTables = n > 0;
		// A count of 0 leaves the typed count as it was, so turning tables on again reuses it.
		if (n > 0) TableCount = n.ToString(System.Globalization.CultureInfo.InvariantCulture);
		tablesQuiet = false;
	}

	private async Task SwitchTables(bool on)
	{
		// Editing the restaurant is the owner's; anyone may LOOK at it.
		if (!IsOwner) { TablesFromMe(); return; }
		if (!on)
		{
			// Turning them off: say out loud WHAT happens, and about any order running.
			int busy = TableRows.Count(r => r.Busy);
			string extra = busy > 0
				? "\n\n" + (busy == 1 ? "1 table has" : $"{busy} tables have")
					+ " an order running: it stays open in the list until it is billed."
				: "";
			if (MessageBox.Show($"Bill without tables? The floor will show Quick bill, Takeaway and Delivery, and the orders running.{extra}"
				+ "\n\nThe tables' names and areas go; turn tables on again any time.",
				"No tables", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
			{
				TablesFromMe();   // didn't — the toggle goes back to where it was
				return;
			}
			await SaveCount(0);
		}
		else await SaveCount(int.TryParse(TableCount.Trim(), out int c) && c is >= 1 and <= 200 ? c : 8);
	}

	/// <summary>For other screens: one way to write the number of tables.</summary>
	internal Task SetTables(int n) => SaveCount(n);

	[RelayCommand]
	private Task SaveTableCount()
	{
		if (!int.TryParse(TableCount.Trim(), System.Globalization.NumberStyles.Integer,
				System.Globalization.CultureInfo.InvariantCulture, out int n) || n is < 1 or > 200)
		{
			TablesSaid = "Tables: a number from 1 to 200 (or turn tables off above).";
			return Task.CompletedTask;
		}
		return SaveCount(n);
	}

	private async Task SaveCount(int n)
	{
		Outlet? o = Me.Outlet;
		// With no outlet nothing is saved. A save already in flight makes a second one return at
		// once.
		if (o is null || TablesBusy) return;
		TablesBusy = true;
		TablesSaid = "";
		try
		{
			int was = o.TablesCount;
			// The profile is sent with only the table count changed, so its details are written
			// back as they were read; the rest of the outlet is not sent.
			Me me = await Hub.I.Api.SaveOutlet(new Outlet
			{
				Id = o.Id, Name = o.Name, Type = o.Type, TablesCount = n,
				Gstin = o.Gstin, Fssai = o.Fssai, Address = o.Address, Phone = o.Phone,
				GstMode = o.GstMode, GstRate = o.GstRate, ServiceChargePct = o.ServiceChargePct
			});
			Hub.I.Keep(me); main.Me = me;
			TablesFromMe();
			await LoadTables();       // what the floor will show: the restaurant's answer, not the request
			Hub.I.Tell("tables");
			// Tables left past the number stay until their orders are billed — say so.
			int past = n > 0 ? TableRows.Count(r => r.No > n) : 0;
			TablesSaid = n == 0
				? "No tables: the floor shows Quick bill, Takeaway and Delivery."
				: was != n ? $"{n} tables on the floor." + (past > 0
					? $" {(past == 1 ? "1 table" : $"{past} tables")} past {n} stay until {(past == 1 ? "its" : "their")} order is billed." : "")
				: $"{n} tables.";
			ShellVM.I.Say(TablesSaid);
		}
		catch (ApiException x) { TablesSaid = x.Message; TablesFromMe(); }
		finally { TablesBusy = false; }
	}

	public async Task LoadTables()
	{
		try
		{
			IReadOnlyList<FloorTable> t = await Hub.I.Api.Tables();
			FillTables(t);
		}
		catch (ApiException x) { TablesSaid = x.Message; }
	}

	private void FillTables(IEnumerable<FloorTable> t)
	{
		TableRows.Clear();
		foreach (FloorTable f in t.OrderBy(x => x.No))
			TableRows.Add(new TableRowVM(f));
	}

	[RelayCommand]
	private async Task SaveTables()
	{
		if (!IsOwner || TablesBusy) return;
		// Only rows marked Changed are sent, and a save with none sends nothing.
		List<TableRowVM> edits = TableRows.Where(r => r.Changed).ToList();
		if (edits.Count == 0) { TablesSaid = "Nothing changed."; return; }
		// Seats come as text: say which table is wrong, here, while they're here.
		TableRowVM? badSeats = edits.FirstOrDefault(r => r.SeatsNo is < 1 or > 40);
		if (badSeats is not null)
		{
			TablesSaid = $"Seats at table {badSeats.No}: a number from 1 to 40.";
			return;
		}
		// Two tables with the same name: give each its own.
		List<TableRowVM>? dup = TableRows
			.Where(r => r.Name.Trim().Length > 0)
			.GroupBy(r => r.Name.Trim().ToLowerInvariant())
			.FirstOrDefault(g => g.Count() > 1)
			?.ToList();
		if (dup is not null)
		{
			TablesSaid = $"Tables {dup[0].No} and {dup[1].No} are both named “{dup[0].Name.Trim()}”. Give each its own name.";
			return;
		}
		TablesBusy = true;
		TablesSaid = "";
		try
		{
			IReadOnlyList<FloorTable> t = await Hub.I.Api.SaveTables(edits.Select(r => new TableEdit(r.Id, r.Name, r.Zone, r.SeatsNo)));
			// The list is rebuilt from the server's answer, not from the edits.
			FillTables(t);
			Hub.I.Tell("tables");
			TablesSaid = edits.Count == 1 ? $"Table {edits[0].No} saved." : $"{edits.Count} tables saved.";
			ShellVM.I.Say(TablesSaid);
		}
		catch (ApiException x) { TablesSaid = x.Message; }
		finally { TablesBusy = false; }
	}

	// ----- your data: reset ---------------------------------------------

	/// <summary>What the owner can clear, and what it removes: the test bills, or
	/// everything. The plan stays either way.</summary>
	public string Word => Sales ? "RESET" : "DELETE";
	public string WordHint => $"Type {Word} to confirm";
	public string DataButton => Sales ? "Clear the bills" : "Delete all data";
	public string DataHead => Sales
		? "Start fresh after testing. These go:"
		: $"This empties {(Outlet.Length > 0 ? Outlet : "the restaurant")} and cannot be undone. These go:";
	private static readonly (string Key, string One, string Many)[] DataWords =
	[
		("bills", "bill", "bills"), ("orders", "order", "orders"), ("kots", "KOT", "KOTs"),
		("cancelledNumbers", "cancelled bill number", "cancelled bill numbers"),
		("dishes", "dish", "dishes"), ("categories", "menu heading", "menu headings"),
		("photos", "dish photo", "dish photos"),
		("stockItems", "stock item", "stock items"), ("stockMoves", "stock entry", "stock entries"),
		("suppliers", "supplier", "suppliers"),
		("supplierBills", "supplier bill", "supplier bills"), ("expenses", "expense", "expenses")
	];
	private bool Sales => DataMode != "all";
	public string NumbersWords
	{
		get
		{
			// The prefix is taken from the counts first, then the outlet, and "RB" is used last.
			string prefix = Counts?.BillPrefix ?? Me.Outlet?.BillPrefix ?? "RB";
			// Without a restart the number goes on from the last one. For example, a prefix of RB
			// with BillSeq 41 gives RB0042, and with no counts yet it gives RB0001.
			return RestartNumbers ? $"The next bill is {prefix}0001" : $"The next bill goes on from {prefix}{(Counts?.BillSeq ?? 0) + 1:0000}";
		}
	}
	/// <summary>Restarting the numbers while deleting everything.</summary>
	public bool NumbersWarn => RestartNumbers && !Sales;
	/// <summary>
	/// The typed word must match the current mode's word, ignoring case and outer spaces. The
	/// password needs at least 4 characters.
	/// </summary>
	public bool DataReady => IsOwner && !DataWorking && DataPassword.Length >= 4
		&& DataWord.Trim().Equals(Word, StringComparison.OrdinalIgnoreCase);

	private void FillData()
	{
		DataGone.Clear();
		// Before the counts arrive, an empty map leaves the list blank and shows "Counting…".
		var m = (Sales ? Counts?.Sales : Counts?.All) ?? [];
		foreach ((string key, string one, string many) in DataWords)
			if (m.TryGetValue(key, out int n) && n > 0)
				DataGone.Add($"{n} {(n == 1 ? one : many)}");
		DataCounting = Counts is null ? "Counting…" : DataGone.Count == 0 ? "Nothing to clear yet." : "";
		DataStays.Clear();
		foreach (string x in Sales ? new[]
		{
			"The menu, dish photos and recipes", "Stock items (the stock the test bills took comes back)",
			"Suppliers, purchases and expenses", "Tables, staff logins, settings and your plan"
		} : new[]
		{
			"The restaurant's details, logo and digital menu address", "Tables and staff logins",
			"Settings, printers and your plan"
		}) DataStays.Add(x);
	}
	partial void OnDataModeChanged(string value)
	{
		// The confirm word differs between the modes, so whatever was typed is cleared when the
		// mode changes.
		DataWord = "";
		DataSaid = DataPasswordSaid = "";
		FillData();
	}
	partial void OnCountsChanged(DataCounts? value)
	{
		OnPropertyChanged(nameof(NumbersWords));
		FillData();
	}

	public async Task LoadData()
	{
		// Only the owner's counts are fetched.
		if (!IsOwner) return;
		FillData();
		try { Counts = await Hub.I.Api.DataCounts(); }
		catch (ApiException x) { DataCounting = x.Message; }
	}

	[RelayCommand]
	private async Task ResetData()
	{
		if (!DataReady) return;
		DataWorking = true;
		DataSaid = DataPasswordSaid = "";
		// The mode is read once, before any await, so the request and its message agree even if
		// the choice changes meanwhile.
		bool sales = Sales;
		try
		{
			// The last argument is true when the numbers go on rather than restart.
			ResetAnswer a = await Hub.I.Api.ResetData(sales ? "sales" : "all", DataPassword, Word, !RestartNumbers);
			// A kind the server didn't report counts as 0.
			int Cleared(string k) => a.Cleared.TryGetValue(k, out int n) ? n : 0;
			// The orders on the floor and the open tabs are gone from the server's record.
			main.DropAllTabs();
			// The reset has already happened by this point. A failed reload here is skipped so the
			// success message still shows.
			try { await Hub.I.LoadMenu(); } catch (ApiException) { }
			try { main.Me = await Hub.I.LoadMe(); } catch (ApiException) { }
			Hub.I.Tell("orders");
			Hub.I.LoadToday();
			DataPassword = "";
			DataWord = "";
			DataSaid = sales
				? $"Test bills cleared: {Cleared("bills")} {(Cleared("bills") == 1 ? "bill" : "bills")}, {Cleared("orders")} {(Cleared("orders") == 1 ? "order" : "orders")}" + (a.StockPutBack > 0 ? "; the stock they took is back." : ".")
				: $"All data deleted: {a.Total} records.";
			ShellVM.I.Say(DataSaid);
			// Counting again shows what is left after the reset.
			await LoadData();
		}
		catch (ApiException x)
		{
			// A wrong password is shown next to the password box, and every other error goes in
			// the general line.
			if (x.Why == "BAD_PASSWORD") DataPasswordSaid = x.Message;
			else DataSaid = x.Message;
		}
		finally { DataWorking = false; }
	}

	private void Opened(string id)
	{
		// Tables and data are loaded only when their page opens, since both come from the server.
		if (id == "tables") { TablesFromMe(); LoadTables(); }
		if (id == "data") LoadData();
	}
}
