/*
 * Drives the till's view models and its main window through a scripted run against demo data and
 * saves PNG pictures of each screen to a folder. It also checks expected state along the way and
 * records every mismatch in the shared Faults list. Run creates the window and walks the screens
 * in a fixed order, calling Nov10 and Keys partway through. Snap, Idle, Find and the other tree
 * walkers let each step wait for the UI to settle, reach controls by name and capture the window.
 * When the run ends, result.txt holds either the faults or "ok", and Run's return value is 1 or 0
 * to match.
 */
namespace Wellabex.Restro.Desktop;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Wellabex.Restro.Core;
using Wellabex.Restro.Desktop.ViewModels;
using Wellabex.Restro.Desktop.Views;

/// <summary>
/// A walk-through of the till against the demo data: every screen opened, the common
/// actions done (add, preview, settle, quick bill, two tabs, F1), and a picture of each
/// screen saved to the folder it is given. A screen that does not come out, or an action
/// that does not do what was expected, is written down in <c>result.txt</c>.
/// </summary>
internal static class Shots
{
    /// <summary>The walk-through's own faults; empty when it ran clean.</summary>
    public static readonly List<string> Faults = [];

    /// <summary>
    /// Set by Run before anything else, so that Nov10 can write its print-out pictures. Nov10 only
    /// receives the snap delegate, which always saves into the folder, so it needs this path for
    /// its own files.
    /// </summary>
    private static string Dir = "";

    /// <summary>
    /// A complete sign-in answer for an owner with an active plan and no partner. Each Json.Read of
    /// it builds a fresh Me, so the partner and lock cases can change one copy without affecting
    /// the next.
    /// </summary>
    private const string OwnerJson =
        "{\"success\":true,\"me\":{\"user\":{\"_id\":\"u1\",\"name\":\"Asha Verma\",\"phone\":\"9830012345\"},\n" +
        " \"outlet\":{\"id\":\"out1\",\"name\":\"Spice Route\",\"type\":\"restaurant\",\"tablesCount\":12,\"gstin\":\"18ABCDE1234F1Z5\",\"fssai\":\"12345678901234\",\n" +
        "   \"address\":\"MG Road, Guwahati\",\"phone\":\"9830012345\",\"gstMode\":\"inclusive\",\"gstRate\":5,\"serviceChargePct\":0,\"slug\":\"spice-route\",\n" +
        "   \"upi\":\"spiceroute@okaxis\",\"upiName\":\"Spice Route\",\"guestOrders\":true,\"billPrefix\":\"RB\",\"billSeq\":42,\n" +
        "   \"offers\":[{\"id\":\"of1\",\"name\":\"Weekday 10%\",\"kind\":\"pct\",\"value\":10,\"minBill\":500,\"active\":true},{\"id\":\"of2\",\"name\":\"₹50 off\",\"kind\":\"flat\",\"value\":50,\"minBill\":300,\"active\":true}]},\n" +
        " \"subscription\":{\"plan\":\"restro_year\",\"active\":true,\"endDate\":\"2027-11-04T00:00:00.000Z\",\"daysLeft\":365,\"trial\":false,\"price\":599,\"gstPct\":18,\"priceWithGst\":707},\n" +
        " \"role\":\"owner\",\"perms\":[],\"staffName\":\"\"}}";

    /// <summary>
    /// Returns 0 when no fault was recorded and 1 otherwise, so it can serve as a process exit
    /// code. Every step sits inside one try block. An exception ends the walk early, but result.txt
    /// is still written and the window still closed.
    /// </summary>
    public static async Task<int> Run(string dir)
    {
        Directory.CreateDirectory(dir);
        Dir = dir;
        // Old pictures are deleted so the folder only holds this run's screens. result.txt needs
        // no deletion because WriteAllLines overwrites it.
        foreach (var old in Directory.GetFiles(dir, "*.png")) File.Delete(old);
        // Constructs every concrete UserControl in the Views namespace once, so a view whose
        // constructor or markup throws is recorded by name. This happens even if the walk never
        // reaches that view.
        foreach (var t in typeof(Shots).Assembly.GetTypes()
                                        .Where(t => t.IsSubclassOf(typeof(System.Windows.Controls.UserControl))
                                                 && !t.IsAbstract && t.Namespace == "Wellabex.Restro.Desktop.Views"))
        {
            // Only the innermost exception is kept, because load failures often arrive wrapped in
            // outer exceptions.
            try { Activator.CreateInstance(t); }
            catch (Exception ex) { Faults.Add(t.Name + " does not load: " + Inner(ex)); }
        }

        // The window is a fixed 1600 by 900, so every picture has the same size. It sits at Left
        // -32000, is not activated and stays off the taskbar. It is still shown and laid out,
        // which is what rendering needs.
        var shell = new ShellVM();
        var w = new MainWindow { DataContext = shell, WindowState = WindowState.Normal,
                                  WindowStartupLocation = WindowStartupLocation.Manual,
                                  Width = 1600, Height = 900, Left = -32000, Top = 0,
                                  ShowActivated = false, ShowInTaskbar = false };
        // Registered as the application's main window before it is shown, for any code that looks
        // it up through Application.Current.
        System.Windows.Application.Current.MainWindow = w;
        w.Show();
        try
        {
            // The sign-in screen is set only to be pictured. Start then replaces it and must
            // finish before shell.Main is read.
            shell.Screen = new SignInVM();
            await Snap("01-sign-in", 300);
            await shell.Start();
            await Snap("02-floor", 900);

            // Without a MainVM the rest of the walk cannot run, so this throws into the catch
            // below and ends the walk with one fault.
            var main = shell.Main ?? throw new InvalidOperationException("the till did not open (no MainVM)");
            main.OpenOrder("o-t3");
            await Task.Delay(600);
            var order = main.Order ?? throw new InvalidOperationException("the order did not open");
            // A local lookup by dish name over the open order's tiles. It returns null when the
            // demo menu has no such dish.
            DishTile? Dish(string name) => order.Dishes.FirstOrDefault(d => d.Name == name);
            order.Tap(Dish("Butter Naan"));
            order.Tap(Dish("Butter Naan"));
            order.Tap(Dish("Sweet Lassi"));
            // The search text is set only for the typing picture and cleared before Paneer Tikka
            // is tapped. Tapping a dish with sizes opens the sizes card pictured next.
            order.Search = "pt";
            await Snap("03-order-typing", 500);
            order.Search = "";
            order.Tap(Dish("Paneer Tikka"));
            await Snap("04-sizes-card", 300);
            // Closing the sizes card by hand clears the order screen before the pay block is
            // exercised.
            order.Choosing = null;
            var p = order.Pay;
            if (p != null)
            {
                await p.Quote();
                // With 1000 received, the pay block shows the change to give back in the cash
                // picture.
                p.Received = "1000";
                await Snap("05-pay-cash-change", 500);
                p.Method = "upi";
                await Snap("06-pay-upi-qr", 500);
                // Resets to cash with nothing received before the preview, and again after it, so
                // the later steps on this order start from a plain pay block.
                p.Method = "cash"; p.Received = "";
                await order.Preview("bill");
                p.Received = "500";
                // The preview counts as open only when Looking is set and a Paper was produced.
                // Both are required.
                if (!p.Looking || p.Paper == null) Faults.Add("the bill preview did not open");
                await Snap("07-bill-preview", 600);
                p.Look = ""; p.Received = "";
            }
            else Faults.Add("the pay block is not on the order screen");
            // Quick bill adds a second tab next to Table 3's open order. That is what the two-tabs
            // picture shows.
            await main.QuickBillCommand.ExecuteAsync(null);
            await Snap("08-two-tabs", 600);
            // Help is switched on only for the keys picture and turned off straight after, so it
            // does not cover later screens.
            main.Help = true;
            await Snap("09-keys", 300);
            main.Help = false;

            main.Go("bills");
            await Task.Delay(500);
            // Picks the first bill only when the list has loaded something, so the picture shows a
            // bill's details rather than an empty pane.
            if (main.PageVM is BillsVM bills && bills.Bills.Count > 0) await bills.PickCommand.ExecuteAsync(bills.Bills[0]);
            await Snap("12-bills", 700);
            main.Go("kitchen");
            await Snap("13-kitchen", 700);
            main.Go("menu");
            await Snap("14-menu", 500);
            if (main.PageVM is MenuVM menu)
            {
                // The dish is looked up by its demo id rather than its name.
                var tikka = menu.Rows.FirstOrDefault(r => r.Dish.Id == "d1");
                if (tikka == null) Faults.Add("the menu has no Paneer Tikka");
                else
                {
                    await menu.Pick(tikka);
                    await Snap("19-menu-dish", 600);
                    // Expects one shared recipe tab plus one per size. With two sizes that makes 3
                    // tabs, and Half's tab should hold 2 rows.
                    if (menu.RecipeTabs.Count != 3) Faults.Add($"Paneer Tikka should have 3 recipe tabs (every size, Half, Full), has {menu.RecipeTabs.Count}");
                    var half = menu.RecipeTabs.FirstOrDefault(t => t.Size == "Half");
                    if (half == null || half.Rows.Count != 2) Faults.Add("Half's own recipe did not show");
                    else
                    {
                        menu.RecipeTab = half;
                        await Task.Delay(200);
                        // After switching to Half's tab, the dish form's first visible scroller is
                        // moved to its end so the recipe rows come into the picture. If either is
                        // missing, the picture is taken unscrolled.
                        if (Find(w, "dishForm") is { } form && Scroller(form) is { } scroll)
                            scroll.ScrollToEnd();
                        await Snap("20-menu-half-recipe", 400);
                    }
                    // Checked right after opening, before any edit: a dish that has only been
                    // opened must not count as changed.
                    if (menu.Dirty) Faults.Add("a dish just opened counts as changed");
                    await menu.Close();
                    if (menu.Open) Faults.Add("Close left the dish open");
                }
                // A new dish opens under the category picked.
                await menu.NewDish();
                await Snap("21-menu-new-dish", 400);
                // When no category is picked, the new dish's category is expected to be the empty
                // string.
                if (menu.DCategory != (menu.PickedCategory?.Category?.Id ?? ""))
                    Faults.Add("a new dish did not take the category picked");
                await menu.Close();
            }
            else Faults.Add("the menu page did not open");

            main.Go("reports");
            if (main.PageVM is ReportsVM rep)
            {
                await Snap("22-reports-sales", 900);
                if (rep.Dishes.Count == 0) Faults.Add("the report shows no dishes");
                // Range and tab change together, then the checks read the GST lines, the GST paid
                // on purchases and the generated return files for the quarter.
                rep.Range = "quarter"; rep.Tab = "gst";
                await Snap("23-reports-gst-quarter", 900);
                // Two lines expected: the single 5% slab and its total.
                if (rep.Gst.Count != 2) Faults.Add($"GST should show the 5% slab and its total, shows {rep.Gst.Count} lines");
                if (rep.GstPaid.Count == 0) Faults.Add("GST paid on purchases and expenses did not show");
                if (!rep.HasGstr || rep.Gstr?.Gstr1 == null || rep.Gstr.Gstr3b == null)
                    Faults.Add("the GST files did not come: " + rep.GstrSaid);
                else if (rep.Gstr.Gstr1["fp"]?.GetValue<string>() != "122026") Faults.Add("the quarter's GSTR-1 is not under its last month");
                // Item1 of Periods.Range is the period's first day. The page's FromDate must fall
                // on that same date once its time is dropped.
                var qFrom = Periods.Range("quarter").Item1;
                if (DateOnly.FromDateTime(rep.FromDate) != qFrom) Faults.Add("This quarter did not start on the quarter's first day");
                rep.Tab = "accounts";
                await Snap("24-reports-accounts", 900);
                if (rep.MoneyIn.Count == 0 || rep.ProfitText.Length == 0) Faults.Add("the accounts did not fill");
                rep.Tab = "expenses";
                await Task.Delay(500);
                // Opens the first expense for editing, so the picture shows the form. The next
                // check reads its GST rate only if editing actually started.
                if (rep.Expenses.Count > 0) rep.EditExpenseCommand.Execute(rep.Expenses[0]);
                else Faults.Add("the expenses did not fill");
                await Snap("25-reports-expense", 700);
                if (rep.Editing && rep.ExGstRate != "5")
                    Faults.Add("the gas bill's GST shows " + rep.ExGstRate + "%, not 5%");
                // Clears the expense form and returns Reports to sales for today, so that later
                // visits and the Nov10 checks start from the page's ordinary state.
                rep.NewExpense();
                rep.Tab = "sales"; rep.Range = "today";
            }
            else Faults.Add("the reports page did not open");
            main.Go("stock");
            if (main.PageVM is StockVM st)
            {
                await Task.Delay(600);
                // Paneer is found by its stock id. Picking it loads its movement history into
                // Moves.
                var paneer = st.Rows.FirstOrDefault(r => r.Item.Id == "s1");
                if (paneer == null) Faults.Add("the stock has no Paneer");
                else
                {
                    await st.Pick(paneer);
                    if (st.Moves.Count == 0) Faults.Add("Paneer's book is empty");
                }
                // The first row must be marked Red, meaning items running low are sorted ahead of
                // the rest.
                if (st.Rows.Count > 0 && !st.Rows[0].Red) Faults.Add("the low items are not first");
                await Snap("26-stock", 700);
                st.New();
                await Snap("27-stock-new", 400);
                st.Close();
            }
            else Faults.Add("the stock page did not open");

            // Bills from suppliers, bought stock, and what was paid out
            main.Go("suppliers");
            if (main.PageVM is SuppliersVM sup)
            {
                await Task.Delay(600);
                if (sup.Rows.Count == 0) Faults.Add("the suppliers list is empty");
                else
                {
                    // Red on the first row means that supplier is owed. The list is expected to
                    // put the most-owed supplier first.
                    if (!sup.Rows[0].Red) Faults.Add("the most owed supplier is not first");
                    await sup.Pick(sup.Rows[0]);
                    if (sup.Bills.Count == 0) Faults.Add("the supplier's bills did not load");
                }
                await Snap("30-suppliers", 700);
                sup.StartPay();
                if (!sup.PayOpen) Faults.Add("Pay did not open for a supplier who is owed");
                await Snap("31-supplier-pay", 400);
                await sup.StartBill();
                if (!sup.InBill) Faults.Add("Add bill did not open");
                // A bill at 5% GST with two lines: 5 × 380 = 1900 and 10 × 32 = 320 make 2220 for
                // the lines. 5% of 2220 is 111, so the total is 2331.
                sup.BRate = "5"; sup.BBillNo = "RV-2291";
                sup.AddLine();
                // The unit is typed as "kgs", yet the hint check below expects "+5 kg Paneer".
                sup.Lines[0].Name = "Paneer"; sup.Lines[0].Qty = "5"; sup.Lines[0].Unit = "kgs"; sup.Lines[0].Price = "380";
                sup.AddLine();
                sup.Lines[1].Name = "Onion"; sup.Lines[1].Qty = "10"; sup.Lines[1].Unit = "kg"; sup.Lines[1].Price = "32";
                if (Math.Abs(sup.LinesTotal - 2220) > 0.001) Faults.Add($"the bill's lines came to {sup.LinesTotal}, not 2220");
                if (Math.Abs(sup.Total - 2331) > 0.01) Faults.Add($"the bill with 5% GST on its lines came to {sup.Total}, not 2331");
                if (!sup.Lines[0].StockHint.StartsWith("Into stock: +5 kg Paneer", StringComparison.Ordinal))
                    Faults.Add("Paneer's line says \"" + sup.Lines[0].StockHint + "\"");
                await Snap("32-supplier-bill", 500);
                await sup.SaveBill();
                // A saved bill closes the bill form and leaves no message. A message means the
                // save was refused, and it is put in the fault.
                if (sup.InBill || sup.BillSaid.Length > 0) Faults.Add("the bill was not saved (" + sup.BillSaid + ")");
                sup.Close();
                sup.Tab = "purchases";
                await Task.Delay(500);
                if (sup.Purchases.Count == 0) Faults.Add("the month's purchases are empty");
                await Snap("33-purchases", 600);
                // Returns to the suppliers tab and closes any open form, so the page is left as it
                // was found.
                sup.Tab = "suppliers"; sup.Close();
            }
            else Faults.Add("the suppliers page did not open");

            // A bill made with the line down is kept on this PC and sent when it is back.
            main.Go("floor");
            // With DemoServer.LineDown set, Quick bill is expected to open a bill kept on this PC,
            // marked IsOffline.
            DemoServer.LineDown = true;
            await main.QuickBillCommand.ExecuteAsync(null);
            var off = main.Order;
            if (off == null || !off.IsOffline) Faults.Add("with the line down, Quick bill did not open a bill on this PC");
            else
            {
                await Task.Delay(300);
                off.Tap(off.Dishes.FirstOrDefault(d => d.Name == "Dal Makhani"));
                off.Tap(off.Dishes.FirstOrDefault(d => d.Name == "Butter Naan"));
                await Snap("36-offline-bill", 600);
                if (off.Pay == null) Faults.Add("the offline bill has no pay block");
                else
                {
                    await off.Pay.Quote();
                    // Settling the offline bill should queue it in Hub.I.Offline instead of
                    // sending it. Item1 of Count() is how many are waiting.
                    await off.Pay.SettleCommand.ExecuteAsync(null);
                    await Task.Delay(400);
                }
                var waiting = Hub.I.Offline.Count().Item1;
                if (waiting != 1) Faults.Add($"the offline bill is not kept to be sent ({waiting} waiting)");
                else if (Hub.I.Offline.Waiting[0].BillNo != "RB0043")
                    Faults.Add("the offline bill was numbered " + Hub.I.Offline.Waiting[0].BillNo + ", not RB0043");
                if (main.Order != null) Faults.Add("the offline bill's tab stayed open after settling");
                await Snap("37-offline-waiting", 400);
            }
            // The line is restored before SendOffline, which should empty the queue. A count above
            // zero after the send is recorded as a fault.
            DemoServer.LineDown = false;
            await Hub.I.SendOffline();
            if (Hub.I.OfflineWaiting != 0) Faults.Add($"the line back, {Hub.I.OfflineWaiting} offline bills were not sent");

            main.Go("staff");
            if (main.PageVM is StaffVM sf)
            {
                await Task.Delay(500);
                if (sf.Rows.Count == 0) Faults.Add("the staff list is empty");
                else sf.Pick(sf.Rows[0]);
                await Snap("34-staff", 500);
                sf.New();
                // A waiter who makes no bills should not be shown a discount limit field.
                sf.Job = "waiter";
                sf.WaiterBills = false;
                if (sf.DiscountShown) Faults.Add("a waiter who makes no bills is asked for a discount limit");
                await Snap("35-staff-new", 400);
                sf.Close();
            }
            else Faults.Add("the staff page did not open");

            // Dishes a row: five when asked for, and by the screen when not.
            Hub.I.Prefs.DishColumns = 5;
            await main.QuickBillCommand.ExecuteAsync(null);
            await Snap("28-order-5-a-row", 900);
            // The preference is read back from the tab Quick bill just opened.
            var wide = main.Order;
            if (wide != null && wide.DishColumns != 5) Faults.Add($"5 dishes a row were asked, the screen shows {wide.DishColumns}");
            Hub.I.Prefs.DishColumns = 0;
            var back = main.Order;
            if (back != null)
            {
                // Switching to the page and then back to the same tab shows the order again after
                // the preference changed to automatic.
                main.ShowPage();
                main.ShowTabCommand.Execute(back);
                await Snap("29-order-auto", 900);
                if (back.DishColumns is < 3 or > 6) Faults.Add($"by the screen, the dishes a row came to {back.DishColumns}");
            }

            main.Go("settings");
            await Snap("10-settings", 800);
            if (main.PageVM is SettingsVM set)
            {
                // Each listed Settings page is selected in turn and pictured, one file per page
                // id.
                foreach (var id in new[] { "printing", "bill", "screen", "wall", "account" })
                {
                    set.Page = set.Pages.First(p => p.Id == id);
                    await Snap("10-settings-" + id, 500);
                }
                // Text mode is set so the bill printer and bill pages can be pictured in that
                // mode. Picture mode and the first page are restored afterwards.
                set.Bill.Mode = "text";
                set.Page = set.Pages.First(p => p.Id == "billprinter");
                await Snap("10-settings-billprinter-text", 400);
                set.Page = set.Pages.First(p => p.Id == "bill");
                await Snap("10-settings-bill-text", 500);
                set.Bill.Mode = "picture";
                set.Page = set.Pages[0];
            }
            else Faults.Add("the settings page did not open");

            // Snap is passed as a delegate, so Nov10 and Keys save into the same folder and record
            // faults the same way.
            await Nov10(w, main, Snap);

            // Pressed the way they would be at the till, through the window's own input.
            await Keys(w, main, Snap);

            // Settings stays on the rail at every height.
            main.ShowPage();
            if (FindIn<MainView>(w) is { } mv)
            {
                // At 740 high every page must still fit the rail. At 640 only Settings has to stay
                // on it. At both heights the rail must have tightened.
                foreach (var (height, allMust) in new[] { (740d, true), (640d, false) })
                {
                    w.Height = height;
                    await Snap($"38-rail-{(int)height}", 500);
                    // RailState returns four values: whether the rail is tight, whether every page
                    // fits, whether Settings is in view, and a reason string used in the fault
                    // text.
                    var (tight, allFit, settingsIn, reason) = mv.RailState();
                    if (!settingsIn) Faults.Add($"at {height} high, Settings is cut off the rail ({reason})");
                    if (allMust && !allFit) Faults.Add($"at {height} high, not every page fits the rail ({reason})");
                    if (!tight) Faults.Add($"at {height} high, the rail did not tighten ({reason})");
                }
                // Restores the full height and waits for layout before checking that the rail
                // relaxes with every page back in view.
                w.Height = 900;
                await Task.Delay(400);
                var (tightBig, allFitBig, settingsInBig, reasonBig) = mv.RailState();
                if (!allFitBig || !settingsInBig)
                    Faults.Add($"back at 900 high, not every page fits the rail (tight {tightBig}, every page {allFitBig}, Settings {settingsInBig}; {reasonBig})");
            }
            else Faults.Add("the main view was not found for the rail check");

            var up = Hub.I.Updater;
            main.OpenOrder("o-t3");
            await Task.Delay(500);
            // The notes are written as markdown. The check below expects PlainNotes to drop the
            // heading and begin with a bullet "• Settings stays".
            up.ReadyNotes = Updater.PlainNotes("## What's new\n- Settings stays on the rail on every screen\n- **A popup** says when an update is ready");
            up.ReadyVersion = "1.0.9";
            // With an order open, the update popup must stay hidden. On the floor it must show.
            // After Later, the same version must not show again.
            shell.MaybeSayUpdate();
            if (shell.UpdateShown) Faults.Add("the update popup came over an open order");
            main.ShowPage();
            shell.MaybeSayUpdate();
            if (!shell.UpdateShown) Faults.Add("on the floor, the downloaded update was not said");
            else if (!shell.UpdateTitle.Contains("1.0.9") || !shell.UpdateNotes.StartsWith("• Settings stays"))
                Faults.Add("the update popup reads wrong: " + shell.UpdateTitle + " / " + shell.UpdateNotes);
            await Snap("39-update-popup", 500);
            shell.UpdateLaterCommand.Execute(null);
            shell.MaybeSayUpdate();
            if (shell.UpdateShown) Faults.Add("after Later, the same update popped up again");
            // Clears the ready update so no later screen offers it.
            up.ReadyVersion = null; up.ReadyNotes = "";

            // A restaurant looked after by a partner: the partner on the bar and in Settings.
            var partner = new Managed { By = "partner", Name = "Ravi Das", Business = "Das Computers",
                Phone = "9811122233", PhoneText = "98111 22233" };
            // The real Me on the hub and on the main view model is kept here and put back once the
            // partner case is done.
            var keepHub = Hub.I.Me; var keepMain = main.Me;

            // Sets the partner on the given Me and puts that Me on both the hub and the main view
            // model, since the bar and Settings each read their own copy.
            void AboutMe(Me me)
            {
                me.ManagedBy = partner;
                Hub.I.Me = me; main.Me = me;
            }
            var owner = Json.Read<MeAnswer>(OwnerJson).Me;
            AboutMe(owner);
            // The bar must show the partner, with both the partner's business name and the
            // formatted phone in its words.
            if (!main.PartnerShown || !main.PartnerWords.Contains("Das Computers") || !main.PartnerWords.Contains("98111 22233"))
                Faults.Add("the partner is not on the bar: '" + main.PartnerWords + "'");
            main.Go("settings");
            if (main.PageVM is SettingsVM ms)
            {
                ms.Page = ms.Pages.First(p => p.Id == "account");
                // A partner-managed restaurant must not be offered a renewal, must be flagged as
                // managed, and must show the partner in its data help text.
                if (ms.CanRenew || !ms.IsManaged) Faults.Add("Settings offered a partner's restaurant \"Renew or change plan\"");
                if (!ms.DataHelp.Contains("Das Computers") || ms.DataHelp.Contains("93870")) Faults.Add("Your data's help line is not the partner's");
                await Snap("10-settings-account-partner", 600);
                ms.Page = ms.Pages[0];
            }
            // Back to the restaurant's own till and plan, so the rest is unchanged.
            Hub.I.Me = keepHub; main.Me = keepMain;
            // Once the saved Me objects are restored, the partner must disappear from the bar.
            if (main.PartnerShown) Faults.Add("a restaurant of its own showed a partner on the bar");

            // The lock: a plan that has ended, a phone-only plan, each on the shop's own
            // restaurant and on a partner's.
            main.ShowPage();
            // Each lock case parses OwnerJson afresh and changes only the fields it tests: an
            // ended plan, a phone-only plan (Covers false), an ended plan with a partner, and a
            // phone-only plan for a cashier with a partner.
            var ended = Json.Read<MeAnswer>(OwnerJson).Me; ended.Subscription.Active = false;
            shell.Screen = new LockVM(ended);
            await Snap("11-plan-ended", 300);
            // A second LockVM is built for the checks, separate from the one on screen.
            var vm = new LockVM(ended);
            if (!vm.ShowPrices || vm.IsManaged) Faults.Add("the owner of a restaurant of its own lost the prices on the lock");
            // Phone-only means active but not covering this computer. Its lock title is expected
            // to mention Desktop.
            var wider = Json.Read<MeAnswer>(OwnerJson).Me; wider.Subscription.Active = true; wider.Subscription.Covers = false; wider.Subscription.Name = "Phone";
            var phone = new LockVM(wider);
            if (!phone.PhoneOnly || !phone.Title.Contains("Desktop")) Faults.Add("a phone-only plan did not say the computer needs Desktop");
            shell.Screen = phone;
            await Snap("11b-plan-phone-only", 500);
            var third = Json.Read<MeAnswer>(OwnerJson).Me; third.Subscription.Active = false; third.ManagedBy = partner;
            var lockSerie = new LockVM(third);
            // A partner's restaurant must see no prices and must be told to call the partner by
            // business name.
            if (lockSerie.ShowPrices || !lockSerie.IsManaged || !lockSerie.Words.Contains("Das Computers")) Faults.Add("a partner's restaurant was offered prices on the lock, or not told whom to call");
            shell.Screen = lockSerie;
            await Snap("11c-plan-ended-partner", 500);
            var fourth = Json.Read<MeAnswer>(OwnerJson).Me;
            // Seen as a cashier, the partner's phone-only plan should say the till is not on the
            // plan and tell them to ask the partner to add Desktop.
            fourth.Role = "cashier"; fourth.Subscription.Active = true; fourth.Subscription.Covers = false; fourth.Subscription.Name = "Phone";
            fourth.ManagedBy = partner;
            var phonePartner = new LockVM(fourth);
            if (!phonePartner.Title.Contains("not on the plan") || !phonePartner.Words.Contains("ask Das Computers to add Desktop")) Faults.Add("a partner's phone-only plan read wrong on the till: " + phonePartner.Title + " / " + phonePartner.Words);
            shell.Screen = phonePartner;
            await Snap("11d-plan-phone-only-partner", 500);
        }
        catch (Exception ex)
        {
            Faults.Add("walk-through stopped: " + Inner(ex));
        }

        // Written even after an early stop. A clean run leaves a single "ok" line.
        File.WriteAllLines(Path.Combine(dir, "result.txt"), Faults.Count > 0 ? Faults : ["ok"]);
        w.Close();
        return Faults.Count > 0 ? 1 : 0;

        // Waits the given time, then yields to the dispatcher four times at ApplicationIdle
        // priority, so pending layout and rendering run before the capture. A failed capture
        // becomes a fault instead of ending the walk.
        async Task Snap(string name, int wait = 300)
        {
            await Task.Delay(wait);
            for (var i = 0; i < 4; i++)
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            try { Save(w, Path.Combine(dir, name + ".png")); }
            catch (Exception ex) { Faults.Add(name + ": picture not taken: " + Inner(ex)); }
        }
    }

    /// <summary>The screens of 10 November: item-wise and audit reports, QR orders, the digital menu, and Settings' tables and data.</summary>
    static async Task Nov10(Window w, MainVM main, Func<string, int, Task> snap)
    {
        // Reports → Items, and the audit.
        main.Go("reports");
        // Checks the item-wise report and the audit only when the Reports page actually opened.
        // Otherwise one fault is recorded.
        if (main.PageVM is ReportsVM rp)
        {
            rp.Tab = "items";
            await snap("40-reports-items", 900);
            // Four dish headings are expected, with sizes listed as their own lines under each
            // dish.
            if (rp.ItemLines.Count(l => l.Kind == "head") != 4) Faults.Add($"item-wise: 4 headings expected, {rp.ItemLines.Count(l => l.Kind == "head")} shown");
            if (!rp.ItemLines.Any(l => l.Kind == "size" && l.Name == "Half")) Faults.Add("item-wise: the sizes are not under their dish");
            // The CSV is built from a fresh API call for a single day and searched for Paneer
            // Tikka's Half row. On failure, the third line of the sheet is put in the fault.
            var itemSheet = ReportsVM.ItemsCsv(await Hub.I.Api.ItemsReport("2026-11-10", "2026-11-10"));
            if (!itemSheet.Contains("\"Starters\",\"Paneer Tikka\",\"Half\",7,1260,6,180,")) Faults.Add("the item-wise sheet lost Paneer Tikka's Half: " + itemSheet.Split('\n', StringSplitOptions.None).Skip(2).FirstOrDefault());
            rp.Tab = "audit";
            await snap("41-reports-audit", 900);
            if (rp.AuditLines.Count != 10) Faults.Add($"the audit shows {rp.AuditLines.Count} lines, not 10");
            if (rp.AuditChips.First(c => c.Key == "discount").Count != 3) Faults.Add("the audit's Discounts chip does not count 3");
            // The chip with an empty key stands for All and must be selected when the audit opens.
            if (!rp.AuditChips.First(c => c.Key.Length == 0).On) Faults.Add("the audit opened without All picked");
            if (!rp.AuditMore) Faults.Add("the audit does not offer more lines");
            rp.Tab = "sales";
        }
        else Faults.Add("the reports page did not open for Items and Audit");

        // QR orders: waiting, cooking, done and the numbers; one accepted.
        main.Go("qrorders");
        if (main.PageVM is QrOrdersVM qo)
        {
            await snap("42-qr-orders-now", 900);
            // Two guest orders are expected waiting and two cooking. The rail badge must count the
            // same two waiting.
            if (qo.Waiting.Count != 2 || qo.Live.Count != 2) Faults.Add($"QR orders: 2 waiting and 2 cooking expected, {qo.Waiting.Count} and {qo.Live.Count} shown");
            if (main.QrWaiting != 2) Faults.Add($"the rail's QR orders badge says {main.QrWaiting}, not 2");
            qo.Tab = "done";
            await snap("43-qr-orders-done", 600);
            if (qo.Past.Count != 3) Faults.Add($"QR orders done: 3 expected, {qo.Past.Count} shown");
            qo.Tab = "numbers";
            await snap("44-qr-orders-analytics", 600);
            if (qo.Numbers.Count != 6 || qo.TopDishes.Count != 3) Faults.Add("the QR orders' analytics did not fill");
            // Accepts the first waiting order, or null if none. Busy must be empty once the
            // command finishes.
            await qo.AcceptCommand.ExecuteAsync(qo.Waiting.FirstOrDefault());
            if (qo.Busy.Length > 0) Faults.Add("accepting a guest's order left the page busy");
            // Returns to the now tab so later visits open there.
            qo.Tab = "now";
        }
        else Faults.Add("the QR orders page did not open");

        // Digital menu: one copy per design × size, and the own-domain setup.
        using (var generator = new QRCoder.QRCodeGenerator())
        using (var test = generator.CreateQrCode("x", QRCoder.QRCodeGenerator.ECCLevel.M))
            if (test.ModuleMatrix.Count != 29) Faults.Add($"QRCoder made a {test.ModuleMatrix.Count}-module code for one letter, not 21 + 2 × 4: the designs' quiet edge is cut wrong");
        // The digital menu expects one code for the menu plus one per table, 13 in all with the
        // demo's 12 tables.
        main.Go("digitalmenu");
        if (main.PageVM is DigitalMenuVM dm)
        {
            // A longer wait, because the codes are downloaded before they are drawn.
            await snap("45-digital-menu", 1500);   // the codes download: give them time
            if (dm.Designs.Any(d => d.Picture == null)) Faults.Add("a QR design was not drawn");
            if (dm.Codes.Count != 13) Faults.Add($"the codes: the menu and 12 tables expected, {dm.Codes.Count}");
            // Switching to the story size and stepping two designs ahead is expected to land on
            // the third design, keyed gold.
            dm.SizeKey = "story"; dm.Step(2);
            if (dm.Design?.Style.Key != "gold") Faults.Add("→ → did not pick the third design");
            await snap("46-digital-menu-story", 1200);
            // the stand's one, and the own-address box
            dm.CodeFor = dm.Codes[1]; dm.SizeKey = "stand";
            dm.EditSlugCommand.Execute(null);
            dm.ChangeDomainCommand.Execute(null);
            dm.DomainText = "menu.spiceroute.in";
            // Saving an own domain is expected to leave it waiting on DNS, with the record to add
            // shown.
            await dm.SaveDomainCommand.ExecuteAsync(null);
            if (dm.Domain.Status != "dns" || !dm.HasRecord) Faults.Add("the own domain did not show its DNS record");
            await snap("47-digital-menu-below", 900);
            // The lower part is found by name and scrolled to its end for a second picture. If it
            // is missing, a fault is recorded.
            if (Find(w, "belowScroll") is ScrollViewer below)
            {
                below.ScrollToEnd();
                await snap("47b-digital-menu-domain", 500);
            }
            else Faults.Add("the digital menu's lower part was not found");
            dm.EditSlugCommand.Execute(null);
            // The print-outs, drawn on A4.
            var paper = new Size(793.92, 1122.24);
            var info = await Hub.I.Api.Qr();
            // The list starts with the menu, followed by one entry per table. With 12 tables that
            // makes the 13 banners, one page each.
            var infos = new List<QrDesigns.Info> { new(info.Name, "Menu", info.MenuUrl, null) };
            infos.AddRange(info.Tables.Select(t => new QrDesigns.Info(info.Name, t.Label, t.Url, null)));
            var banners = QrDesigns.Banners("velvet", QrDesigns.Sizes[2], infos, paper);
            if (banners.Pages.Count != 13) Faults.Add($"Print all made {banners.Pages.Count} pages, not 13");
            // The sheet packs all 13 codes onto A4 pages, and 3 pages are expected.
            var sheet = QrDesigns.Sheet(info.Name, info.MenuUrl, info.Tables, null, paper);
            if (sheet.Pages.Count != 3) Faults.Add($"the A4 sheet of 13 codes made {sheet.Pages.Count} pages, not 3");
            // Page 1 of the banners is the first table's stand, because page 0 is the menu.
            SavePage(banners, 1, Path.Combine(Dir, "48-print-stand-a4.png"));
            SavePage(sheet, 0, Path.Combine(Dir, "49-print-sheet-a4.png"));
            // One picture per size and style pair, all drawn for the first table's entry at 540.
            foreach (var size in QrDesigns.Sizes)
                foreach (var style in QrDesigns.Styles)
                    QrDesigns.SavePng(QrDesigns.Picture(style.Key, size, infos[1], 540),
                        Path.Combine(Dir, $"qr-{size.Key}-{style.Key}.png"));
        }
        else Faults.Add("the digital menu page did not open");

        // Settings → Tables: names, seats and zones saved; then the till with tables off and on again.
        main.Go("settings");
        if (main.PageVM is SettingsVM set)
        {
            set.Page = set.Pages.First(p => p.Id == "tables");
            await Task.Delay(600);
            // Edits are checked only when the page lists all 12 tables, since the steps below
            // index rows 0 to 2.
            if (set.TableRows.Count != 12) Faults.Add($"Settings → Tables lists {set.TableRows.Count} tables, not 12");
            else
            {
                set.TableRows[0].Name = "Garden 1"; set.TableRows[0].Zone = "Garden"; set.TableRows[0].Seats = "6";
                await set.SaveTablesCommand.ExecuteAsync(null);
                if (!set.TablesSaid.StartsWith("Table 1 saved", StringComparison.Ordinal)) Faults.Add("saving table 1's name said: " + set.TablesSaid);
                // After saving, the row must keep its new name and no longer be marked as changed.
                if (set.TableRows[0].Name != "Garden 1" || set.TableRows[0].Changed) Faults.Add("table 1's name did not come back saved");
                // out of range and a clash refuse by name
                set.TableRows[1].Seats = "0";
                await set.SaveTablesCommand.ExecuteAsync(null);
                if (!set.TablesSaid.Contains("1 to 40")) Faults.Add("0 seats was not refused: " + set.TablesSaid);
                set.TableRows[1].Seats = "4";
                // A lowercase copy of table 1's name is expected to clash, so names compare
                // without case.
                set.TableRows[2].Name = "garden 1";   // same as what table 1 is called just now, any case
                await set.SaveTablesCommand.ExecuteAsync(null);
                if (!set.TablesSaid.Contains("both named")) Faults.Add("two tables named Garden 1 were not refused: " + set.TablesSaid);
                // The clash and the message are cleared so the tables picture shows a clean page.
                set.TableRows[2].Name = "";
                set.TablesSaid = "";
            }
            await snap("50-settings-tables", 700);
            set.Page = set.Pages.First(p => p.Id == "data");
            await Task.Delay(500);
            if (set.DataGone.Count == 0) Faults.Add("Your data does not count what goes");
            // A wrong password and "reset" in lowercase. The page is expected to be ready, since
            // the word is expected to match without case, and the wrong password is expected to be
            // reported under its box.
            set.DataPassword = "wrong";
            set.DataWord = "reset";
            if (!set.DataReady) Faults.Add("Clear test bills is not ready with a password and RESET typed");
            await set.ResetDataCommand.ExecuteAsync(null);
            if (set.DataPasswordSaid.Length == 0) Faults.Add("a wrong password was not said under the password box");
            await snap("51-settings-data", 600);
            // In "all" mode the word must be DELETE, so RESET alone must leave the page not ready.
            set.DataMode = "all"; set.DataWord = "RESET";
            if (set.DataReady) Faults.Add("Delete all data is ready with RESET typed, not DELETE");
            await snap("52-settings-data-all", 500);
            set.DataMode = "sales"; set.DataPassword = "";
            // With 0 tables, the floor is renamed Orders and lists only the running orders, 3 of
            // them here.
            await set.SetTables(0);
            if (!main.NoTables || main.FloorName != "Orders") Faults.Add("with no tables the floor is not Orders");
            main.Go("floor");
            await snap("53-floor-no-tables", 900);
            if (main.PageVM is FloorVM floorOff)
                if (floorOff.Tables.Count != 0 || floorOff.Running.Count != 3) Faults.Add($"with no tables the floor shows {floorOff.Tables.Count} tables and {floorOff.Running.Count} orders");
            main.Go("settings");
            set.Page = set.Pages.First(p => p.Id == "tables");
            await snap("54-settings-no-tables", 600);
            // Setting 12 tables back must restore them on the floor, with table 1 under the name
            // saved above.
            await set.SetTables(12);
            if (main.NoTables) Faults.Add("tables back on, the floor still has none");
            main.Go("floor");
            await snap("55-floor-tables-back", 900);
            if (main.PageVM is FloorVM floorOn)
            {
                if (floorOn.Tables.Count != 12) Faults.Add($"tables back on: {floorOn.Tables.Count} tables, not 12");
                if (floorOn.Tables.FirstOrDefault()?.No != "Garden 1") Faults.Add("table 1's new name is not on the floor");
            }
            // Settings is left on its first page, and the walk returns to Run.
            set.Page = set.Pages[0];   // leave Settings on its first page
        }
        else Faults.Add("the settings page did not open for Tables");
    }

    /// <summary>One page of a print-out, to a file: exactly how WPF drew it on paper.</summary>
    static void SavePage(System.Windows.Documents.FixedDocument doc, int page, string file)
    {
        // A bad page index or a failed render becomes a fault named after the file. The walk
        // continues either way.
        try
        {
            var child = doc.Pages[page].Child;
            // Sized from the page's own Width and Height at 96 dpi, so one WPF unit becomes one
            // pixel. A4 becomes 793 by 1122 pixels after truncation.
            var target = new RenderTargetBitmap((int)child.Width, (int)child.Height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            target.Render(child);
            QrDesigns.SavePng(target, file);
        }
        catch (Exception ex) { Faults.Add(Path.GetFileName(file) + ": not drawn: " + Inner(ex)); }
    }

    /// <summary>
    /// The till keyed the way an operator keys it: keys and Alt keys are pressed through
    /// the window's own input. Faults are what was expected and did not happen.
    /// </summary>
    static async Task Keys(Window w, MainVM main, Func<string, int, Task> snap)
    {
        // The window's presentation source is what the synthetic key events are routed through.
        // Without it no keys can be pressed.
        var src = PresentationSource.FromVisual(w) ?? throw new InvalidOperationException("the window has no input source");
        // MarkSystem is not public on KeyEventArgs, so it is found by reflection. If it is
        // missing, PressAlt sends a plain press and the Alt checks fail one by one, with their own
        // faults.
        var markSystem = typeof(KeyEventArgs).GetMethod("MarkSystem", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        if (markSystem == null) Faults.Add("keys: WPF's MarkSystem was not found — the Alt keys could not be pressed here");

        main.Go("floor");
        await Idle(600);
        if (main.PageVM is not FloorVM floor) throw new InvalidOperationException("the floor did not open");
        // Every Check names where focus was when it failed. Focused returns an element's Name, so
        // this expects the table box itself to hold the focus.
        Check(Focused() == "tableBox", "the floor showed without the table box having the keys");

        // Typing a number goes in the table box whichever button has the keys, and Esc clears it.
        if (Find(w, "tableList") is { } tableList && FirstButton(tableList) is { } some) some.Focus();
        await Idle(150);
        TypeText("5");
        await Idle(150);
        Check(floor.TableNo == "5" && Focused() == "tableBox", "'5' typed on a table gave the box '" + floor.TableNo + "'");
        Press(Key.Escape);
        await Idle(150);
        Check(floor.TableNo == "", "Esc did not empty the table box");

        // Enter on the table box opens it; the dish box has the keys next.
        TypeText("3"); Press(Key.Enter);
        await Idle(800);
        Check(main.Order != null, "'3' Enter on the floor opened no order");
        var order = main.Order;
        // Without an order, none of the order steps below can run, so the key walk ends here.
        // Faults so far are kept.
        if (order == null) return;
        Check(Focused() == "searchBox", "the order opened without the dish box having the keys");

        // Typing two letters finds Paneer Tikka; Enter opens its sizes card.
        TypeText("pt"); await Idle(150);
        Press(Key.Enter); await Idle(300);
        // Two letters select Paneer Tikka, and Enter on a dish with sizes opens the sizes card
        // with focus on it.
        Check(order.Choosing != null && Focused() == "sizesCard", "'pt' Enter did not give the keys to the sizes card");
        await snap("15-keys-sizes-card", 300);

        // On the sizes card the number adds that size and the keys go back to the dish box;
        // arrows then Enter add another.
        TypeText("2"); await Idle(300);
        Check(order.Choosing == null && order.Cart.Any(c => c.Line.Name == "Paneer Tikka" && c.Line.Variant == "Full"),
               "2 on the sizes card did not put Paneer Tikka (Full) in the cart");
        Check(Focused() == "searchBox", "the keys did not come back to the dish box after the sizes card");
        // The count before the arrow test. QtyOf sums the quantity of the Full lines, so adding
        // one more Full must raise it by exactly 1.
        var fulls = QtyOf(order);
        TypeText("pt"); await Idle(150);
        Press(Key.Enter); await Idle(300);
        // Right, right, left, right is a net two steps, which should end on the same size the
        // digit 2 chose.
        Press(Key.Right); Press(Key.Right); Press(Key.Left); Press(Key.Right);
        Press(Key.Enter); await Idle(300);
        Check(order.Choosing == null && QtyOf(order) == fulls + 1, "→ → ← → Enter on the sizes card did not add one more Paneer Tikka (Full)");

        // Out of the order: the table box has the keys again.
        Press(Key.Escape); await Idle(600);
        Check(main.Order == null && Focused() == "tableBox", "Esc from the order did not give the keys back to the table box");

        // Alt+5 on a bill: udhaar, with the guest's name box ready.
        main.OpenOrder("o-t3");
        await Idle(900);
        var t3 = main.Order;
        // Alt+5 is expected to pick credit as the method and put focus in the guest's name box.
        PressAlt(Key.D5);
        await Idle(400);
        var pay = t3?.Pay;
        Check(pay != null && pay.Method == "credit" && Focused() == "creditNameBox", "Alt+5 did not choose udhaar with the guest's name box ready");
        TypeText("Ravi Das");
        await Idle(150);
        if (t3?.Pay != null) t3.Pay.Phone = "9830011111";
        await snap("17-keys-udhaar", 400);
        // The credit name and phone are cleared and cash restored, so this order is left for the
        // settle test at the end.
        if (t3?.Pay != null)
        {
            t3.Pay.Method = "cash";
            t3.Pay.Name = "";
            t3.Pay.Phone = "";
        }
        Press(Key.Escape);
        await Idle(300);

        // Alt+U: the Udhaar page, a guest opened and paid in part by keys.
        PressAlt(Key.U);
        await Idle(900);
        var dues = main.PageVM as DuesVM;
        Check(dues != null && main.Order == null, "Alt+U did not open the Udhaar page");
        if (dues != null)
        {
            Check(dues.Guests.Count == 2 && dues.TotalText.Contains("640"), $"the Udhaar page did not list the two guests ({dues.Guests.Count}, {dues.TotalText})");
            await Idle(400);
            // Focus may be on a ListBoxItem, which has no Name and so reports its type name, or on
            // the named list itself.
            Check(Focused() == "ListBoxItem" || Focused() == "duesList", "the Udhaar page opened without the list having the keys");
            Press(Key.Enter);
            await Idle(500);
            Check(dues.HasGuest && Focused() == "duesAmount", "Enter on a guest did not open them with the amount box ready");
            Check(dues.CanCollect, "the Collect button stayed off for a guest who owes");
            await snap("18-udhaar-page", 400);
            if (dues.HasGuest)
            {
                // Amount is set directly, then Enter in the amount box should collect it. Success
                // leaves Collecting off and no message.
                dues.Amount = "400";
                Press(Key.Enter);
                await Idle(900);
            }
            Check(!dues.Collecting && dues.Said.Length == 0, "Enter in the amount did not collect (" + dues.Said + ")");
        }

        // Alt+P and Alt+E: suppliers and the staff logins.
        main.Go("floor");
        await Idle(600);
        PressAlt(Key.P);
        await Idle(800);
        var onSuppliers = main.PageVM is SuppliersVM && main.Order == null;
        // The fault text carries the current page, its view model type and any open tab, to show
        // where Alt+P went instead.
        Check(onSuppliers, $"Alt+P did not open Suppliers (page {main.Page}, {main.PageVM?.GetType().Name}, order {main.Order?.TabTitle ?? "none"})");
        PressAlt(Key.E);
        await Idle(700);
        Check(main.PageVM is StaffVM, "Alt+E did not open the staff logins");

        // The bill: Enter on the empty dish box shows it, Enter again settles it.
        main.Go("floor");
        await Idle(600);
        main.OpenOrder("o-t3");
        await Idle(900);
        t3 = main.Order;
        Check(Focused() == "searchBox", "Table 3 opened without the dish box having the keys");
        // Enter on an empty dish box shows the bill with Settle focused. A second Enter settles
        // it, which closes the tab and removes it from Tabs.
        Press(Key.Enter);
        await Idle(900);
        pay = t3?.Pay;
        Check(pay != null && pay.Looking && Focused() == "settleButton", "Enter on the empty dish box did not show the bill with Settle lit");
        await snap("16-keys-bill-preview", 300);
        Press(Key.Enter);
        await Idle(1000);
        Check(main.Order == null && t3 != null && !main.Tabs.Contains(t3), "Enter on the bill did not settle Table 3");
        Check(Focused() == "tableBox", "after the bill the floor's table box did not have the keys");

        // Sends a key down, then a key up, as PreviewKeyDown and PreviewKeyUp through the input
        // manager, so the window handles them as keyboard input from its own source.
        void Press(Key k)
        {
            var down = new KeyEventArgs(Keyboard.PrimaryDevice, src, Environment.TickCount, k) { RoutedEvent = Keyboard.PreviewKeyDownEvent };
            InputManager.Current.ProcessInput(down);
            var release = new KeyEventArgs(Keyboard.PrimaryDevice, src, Environment.TickCount, k) { RoutedEvent = Keyboard.PreviewKeyUpEvent };
            InputManager.Current.ProcessInput(release);
        }

        // Only a key down is sent, marked as a system key when MarkSystem was found. No key up
        // follows.
        void PressAlt(Key k)
        {
            var down = new KeyEventArgs(Keyboard.PrimaryDevice, src, Environment.TickCount, k) { RoutedEvent = Keyboard.PreviewKeyDownEvent };
            markSystem?.Invoke(down, null);
            InputManager.Current.ProcessInput(down);
        }

        // Each character becomes its own text composition, sent to the focused element or, when
        // nothing has focus, to the window. That is what the TextInput handlers see when someone
        // types.
        void TypeText(string s)
        {
            foreach (var ch in s)
                TextCompositionManager.StartComposition(new TextComposition(InputManager.Current, Keyboard.FocusedElement ?? w, ch.ToString()));
        }

        // The same settling wait as Snap, without the picture: a delay, then four ApplicationIdle
        // turns of the dispatcher.
        static async Task Idle(int ms = 150)
        {
            await Task.Delay(ms);
            for (var i = 0; i < 4; i++)
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        }

        // Returns the focused element's Name when it has one, "nothing" when no element has focus,
        // and otherwise the element's type name.
        static string Focused() => Keyboard.FocusedElement switch
        {
            FrameworkElement { Name.Length: > 0 } f => f.Name,
            null => "nothing",
            var other => other.GetType().Name,
        };

        static void Check(bool ok, string what)
        {
            // Every key fault is prefixed "keys:" and ends with where focus was at the moment of
            // the check.
            if (!ok) Faults.Add($"keys: {what} (the keys were on {Focused()})");
        }

        // Totals Qty rather than counting lines, so the check holds whether another Full is added
        // as a new line or added to an existing one.
        static double QtyOf(OrderVM o) =>
            o.Cart.Where(c => c.Line.Name == "Paneer Tikka" && c.Line.Variant == "Full").Sum(c => c.Line.Qty);
    }

    /// <summary>A visible element on the screen, by name; null when it is not there.</summary>
    static FrameworkElement? Find(DependencyObject root, string name)
    {
        // Depth-first over the visual tree, returning the first visible element with that name. An
        // invisible element is skipped as a match, but its children are still searched.
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var c = VisualTreeHelper.GetChild(root, i);
            if (c is FrameworkElement f && f.IsVisible && f.Name == name) return f;
            if (Find(c, name) is { } deeper) return deeper;
        }
        return null;
    }

    /// <summary>The first visible scrollable part of a place on the screen.</summary>
    static ScrollViewer? Scroller(DependencyObject root)
    {
        // Depth-first, so the outermost visible ScrollViewer on the first branch wins over any
        // nested deeper down.
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var c = VisualTreeHelper.GetChild(root, i);
            if (c is ScrollViewer s && s.IsVisible) return s;
            if (Scroller(c) is { } deeper) return deeper;
        }
        return null;
    }

    /// <summary>The first thing in a place on the screen that will take a click.</summary>
    static Button? FirstButton(DependencyObject root)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var c = VisualTreeHelper.GetChild(root, i);
            // Only a button that is both focusable and visible counts. The search goes depth-first
            // in child order.
            if (c is Button b && b.Focusable && b.IsVisible) return b;
            if (FirstButton(c) is { } deeper) return deeper;
        }
        return null;
    }


    /// <summary>
    /// Follows InnerException down to the last one and reports its type and message, for short
    /// fault lines.
    /// </summary>
    static string Inner(Exception e) { while (e.InnerException != null) e = e.InnerException; return e.GetType().Name + ": " + e.Message; }

    /// <summary>The first thing of a Type inside a place on the screen.</summary>
    static T? FindIn<T>(DependencyObject root) where T : DependencyObject
    {
        // Depth-first, returning the first element of type T. Visibility is not checked, unlike
        // Find.
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var c = VisualTreeHelper.GetChild(root, i);
            if (c is T found) return found;
            if (FindIn<T>(c) is { } deeper) return deeper;
        }
        return null;
    }

    /// <summary>
    /// The whole window to a picture, with the window's own background drawn under the page.
    /// </summary>
    static void Save(Window w, string file)
    {
        // Layout is brought up to date first, so ActualWidth and ActualHeight reflect the latest
        // changes. Each is held to at least 1, because the bitmap cannot be made with a zero size.
        var ui = (FrameworkElement)w.Content;
        ui.UpdateLayout();
        var width = (int)Math.Max(1, ui.ActualWidth);
        var height = (int)Math.Max(1, ui.ActualHeight);

        // Drawn bigger only when WELLABEX_SHOTS_SCALE asks for it (1 to 4).
        var scale = double.TryParse(Environment.GetEnvironmentVariable("WELLABEX_SHOTS_SCALE"),
                                    System.Globalization.NumberStyles.Float,
                                    System.Globalization.CultureInfo.InvariantCulture, out var s)
                   && s is >= 1 and <= 4 ? s : 1d;

        // The pixel size and the dpi grow together. With a scale of 2, the 1600 by 900 window
        // becomes 3200 by 1800 pixels at 192 dpi, with the same layout drawn sharper.
        var bmp = new RenderTargetBitmap((int)Math.Round(width * scale), (int)Math.Round(height * scale), 96 * scale, 96 * scale, System.Windows.Media.PixelFormats.Pbgra32);
        // The content alone leaves transparent pixels wherever only the window's background shows.
        // The background is painted first, across the content's size in WPF units, and the content
        // is drawn over it.
        var backdrop = new DrawingVisual();
        using (var dc = backdrop.RenderOpen())
            dc.DrawRectangle(w.Background, null, new Rect(0, 0, width, height));
        bmp.Render(backdrop);
        bmp.Render(ui);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        // The file is created or overwritten and closed when the method returns.
        using var fs = File.Create(file);
        enc.Save(fs);
    }
}
