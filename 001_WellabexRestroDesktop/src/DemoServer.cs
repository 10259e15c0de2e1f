/*
 * Stands in for the restaurant back end inside the process. As an HttpMessageHandler it answers
 * each request in SendAsync by matching the HTTP method and the path after "/api" against a
 * switch, and returns canned JSON with no network involved. Most replies are fixed strings, or
 * builders that stamp times relative to the current clock so that ages such as "34 minutes ago"
 * hold whenever the demo runs. A few writes change static state (table count, guest ordering,
 * per-table edits), and the matching reads (profile, tables, QR list) are rebuilt from that state,
 * so a save shows up on the next fetch. Setting LineDown makes every request throw, and a route
 * that matches nothing gets a bare success reply.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;

namespace Wellabex.Restro.Desktop;

/// <summary>
/// All mutable state lives in static members (LineDown, TablesCount, Edits, GuestOrders), so every
/// instance of this handler shares it. It lasts for the life of the process unless code assigns it
/// again.
/// </summary>
internal sealed class DemoServer : HttpMessageHandler
{
    /// <summary>
    /// Profile served through MeNow, which swaps in the live table count and guest-order flag by
    /// exact text replacement of "tablesCount":12 and "guestOrders":true. Reformatting either pair
    /// here would stop the live values from appearing. The two offers are a 10 percent cut from a
    /// 500 bill and a flat 50 off from 300, and billSeq 42 matches the newest bill number in
    /// History and DataCounts.
    /// </summary>
    public const string Me = """
{"success":true,"me":{"user":{"_id":"u1","name":"Asha Verma","phone":"9830012345"},
 "outlet":{"id":"out1","name":"Spice Route","type":"restaurant","tablesCount":12,"gstin":"18ABCDE1234F1Z5","fssai":"12345678901234",
   "address":"MG Road, Guwahati","phone":"9830012345","gstMode":"inclusive","gstRate":5,"serviceChargePct":0,"slug":"spice-route",
   "upi":"spiceroute@okaxis","upiName":"Spice Route","guestOrders":true,"billPrefix":"RB","billSeq":42,
   "offers":[{"id":"of1","name":"Weekday 10%","kind":"pct","value":10,"minBill":500,"active":true},{"id":"of2","name":"₹50 off","kind":"flat","value":50,"minBill":300,"active":true}]},
 "subscription":{"plan":"restro_year","active":true,"endDate":"2027-11-04T00:00:00.000Z","daysLeft":365,"trial":false,"price":599,"gstPct":18,"priceWithGst":707},
 "role":"owner","perms":[],"staffName":""}}
""";

    /// <summary>
    /// Menu fixture. Every item's category points at one of the six category ids, whose order runs
    /// 1 to 6. Where an item has variants, its base price equals the first variant's price (Half
    /// 180, base 180). The fixture also carries one unavailable item and one item with both a
    /// full-size recipe and a per-size recipe.
    /// </summary>
    private const string Menu = """
{"success":true,"categories":[{"id":"c1","name":"Starters","order":1},{"id":"c2","name":"Main course","order":2},{"id":"c3","name":"Breads","order":3},{"id":"c4","name":"Rice & biryani","order":4},{"id":"c5","name":"Drinks","order":5},{"id":"c6","name":"Desserts","order":6}],
 "items":[
  {"id":"d1","category":"c1","name":"Paneer Tikka","price":180,"veg":"veg","desc":"Cottage cheese, char-grilled with peppers","image":"pack://application:,,,/Assets/walls/wall-evening-cafe.jpg","variants":[{"name":"Half","price":180},{"name":"Full","price":260}],"addons":[{"name":"Extra cheese","price":30}],
   "recipe":[{"stock":"s1","name":"Paneer","qty":200,"unit":"g"},{"stock":"s3","name":"Refined oil","qty":20,"unit":"ml"}],
   "sizeRecipes":[{"size":"Half","recipe":[{"stock":"s1","name":"Paneer","qty":120,"unit":"g"},{"stock":"s3","name":"Refined oil","qty":12,"unit":"ml"}]}]},
  {"id":"d2","category":"c1","name":"Chicken Tikka","price":220,"veg":"nonveg","variants":[{"name":"Half","price":220},{"name":"Full","price":360}]},
  {"id":"d3","category":"c1","name":"Hara Bhara Kabab","price":160,"veg":"veg"},
  {"id":"d4","category":"c1","name":"Egg Pakora","price":120,"veg":"egg"},
  {"id":"d5","category":"c1","name":"Crispy Corn","price":150,"veg":"veg","available":false},
  {"id":"d6","category":"c2","name":"Dal Makhani","price":180,"veg":"veg"},
  {"id":"d7","category":"c2","name":"Butter Chicken","price":320,"veg":"nonveg","image":"pack://application:,,,/Assets/walls/wall-sunny-cafe.jpg","variants":[{"name":"Half","price":320},{"name":"Full","price":540}]},
  {"id":"d8","category":"c2","name":"Kadai Paneer","price":260,"veg":"veg"},
  {"id":"d9","category":"c2","name":"Mutton Rogan Josh","price":420,"veg":"nonveg"},
  {"id":"d10","category":"c2","name":"Chana Masala","price":170,"veg":"veg"},
  {"id":"d11","category":"c3","name":"Butter Naan","price":30,"veg":"veg"},
  {"id":"d12","category":"c3","name":"Garlic Naan","price":40,"veg":"veg"},
  {"id":"d13","category":"c3","name":"Tandoori Roti","price":20,"veg":"veg"},
  {"id":"d14","category":"c4","name":"Veg Biryani","price":210,"veg":"veg"},
  {"id":"d15","category":"c4","name":"Chicken Biryani","price":280,"veg":"nonveg","addons":[{"name":"Extra raita","price":30}]},
  {"id":"d16","category":"c5","name":"Sweet Lassi","price":70,"veg":"veg"},
  {"id":"d17","category":"c5","name":"Masala Chai","price":30,"veg":"veg"},
  {"id":"d18","category":"c5","name":"Fresh Lime Soda","price":80,"veg":"veg"},
  {"id":"d19","category":"c6","name":"Gulab Jamun","price":60,"veg":"veg"},
  {"id":"d20","category":"c6","name":"Rasmalai","price":90,"veg":"veg"}]}
""";

    // What the server works out when you ask it "what will this bill come to".
    private const string Quote = """
{"success":true,"bill":{"mode":"inclusive","food":560,"discount":0,"taxable":533.33,"tax":26.67,"cgst":13.33,"sgst":13.34,"roundOff":0,"grandTotal":560,
  "byRate":[{"rate":5,"taxable":533.33,"tax":26.67,"cgst":13.33,"sgst":13.34}],
  "lines":[{"name":"Paneer Tikka","variant":"Full","qty":1,"price":260,"amount":260},{"name":"Dal Makhani","qty":1,"price":180,"amount":180},{"name":"Butter Naan","qty":4,"price":30,"amount":120}],
  "kind":"dine","tableNo":3,"orderNo":18}}
""";

    /// <summary>
    /// Sales report whose figures agree with each other. byMethod gives 38420+46980+5600+1640 =
    /// 92640, which equals sales. billsByMethod gives 81+86+9+6+2 = 184, which equals bills.
    /// avgBill is 92640/184 = 503.48, taxable plus tax is 92640, and cgst plus sgst equals tax.
    /// byKind and byDay also add up to 184 bills and 92640.
    /// </summary>
    private const string Report = """
{"success":true,"from":"2026-11-01","to":"2026-11-05","days":5,
 "totals":{"bills":184,"sales":92640,"avgBill":503.48,"food":96210,"discount":4310,"discounted":22,"serviceCharge":0,"taxable":88228.57,"tax":4411.43,"cgst":2205.71,"sgst":2205.72,"roundOff":0,"guests":412},
 "byMethod":{"cash":38420,"upi":46980,"card":5600,"credit":1640},"billsByMethod":{"cash":81,"upi":86,"card":9,"split":6,"credit":2},
 "byKind":[{"kind":"dine","bills":121,"sales":70210},{"kind":"takeaway","bills":38,"sales":13480},{"kind":"counter","bills":25,"sales":8950}],
 "byDay":[{"day":"2026-11-01","bills":41,"sales":20320},{"day":"2026-11-02","bills":44,"sales":22980},{"day":"2026-11-03","bills":33,"sales":16410},{"day":"2026-11-04","bills":35,"sales":17290},{"day":"2026-11-05","bills":31,"sales":15640}],
 "byHour":[{"hour":12,"bills":22,"sales":10140},{"hour":13,"bills":38,"sales":19420},{"hour":14,"bills":17,"sales":8110},{"hour":19,"bills":29,"sales":14380},{"hour":20,"bills":46,"sales":24860},{"hour":21,"bills":32,"sales":15730}],
 "dishes":[{"name":"Butter Chicken","variant":"Full","qty":64,"amount":34560,"bills":58},{"name":"Paneer Tikka","variant":"Full","qty":71,"amount":18460,"bills":66},{"name":"Chicken Biryani","variant":"","qty":52,"amount":14560,"bills":47},{"name":"Butter Naan","variant":"","qty":310,"amount":9300,"bills":120},{"name":"Dal Makhani","variant":"","qty":44,"amount":7920,"bills":41},{"name":"Sweet Lassi","variant":"","qty":61,"amount":4270,"bills":39}],
 "gst":[{"rate":5,"taxable":88228.57,"tax":4411.43,"cgst":2205.71,"sgst":2205.72}],
 "staff":[{"name":"Sohel","bills":96,"sales":48310},{"name":"Asha","bills":88,"sales":44330}],
 "cancelled":{"bills":3,"amount":1240},"collected":{"total":820,"times":2,"byMethod":{"cash":500,"upi":320}}}
""";

    /// <summary>
    /// Accounts summary derived from the same period as Report. Profit is sales without GST minus
    /// purchases minus expenses: 88228.57 − 31480 − 14250 = 42498.57. Cash is cash sales plus cash
    /// collected minus cash paid out: 38420 + 500 − 8000 − 5250 = 25670. suppliersOwe is 31480 −
    /// 26000 = 5480.
    /// </summary>
    private const string Accounts = """
{"success":true,"from":"2026-11-01","to":"2026-11-05",
 "sales":{"bills":184,"total":92640,"withoutGst":88228.57,"gst":4411.43,"byMethod":{"cash":38420,"upi":46980,"card":5600,"credit":1640}},
 "purchases":{"bills":9,"total":31480,"gst":1499,"paid":26000,"paidBy":{"cash":8000,"upi":18000}},
 "expenses":{"total":14250,"count":7,"byMethod":{"cash":5250,"upi":9000},"gst":620},
 "gstPaid":{"purchases":1499,"expenses":620,"total":2119,"claimable":false},
 "udhaar":{"sold":1640,"collected":820,"collectedBy":{"cash":500,"upi":320},"owedNow":1820,"people":3},
 "profit":42498.57,"cash":25670,"suppliersOwe":5480}
""";

    /// <summary>
    /// Stock list in which each item's value is stock × cost, for example 8.4 × 380 = 3192. isLow
    /// is set where stock is below low (18 &lt; 30 and 3.5 &lt; 5), and that is why the header
    /// count low is 2.
    /// </summary>
    private const string StockList = """
{"success":true,"low":2,"value":18765,"units":["kg","g","l","ml","pc","dozen","pkt","box","bottle"],"items":[
  {"id":"s2","name":"Eggs","unit":"pc","stock":18,"low":30,"cost":6,"group":"Dairy","isLow":true,"value":108,"dishes":2},
  {"id":"s3","name":"Refined oil","unit":"l","stock":3.5,"low":5,"cost":160,"group":"Grocery","isLow":true,"value":560,"dishes":9},
  {"id":"s4","name":"Basmati rice","unit":"kg","stock":42,"low":10,"cost":95,"group":"Grocery","isLow":false,"value":3990,"dishes":3},
  {"id":"s5","name":"Chicken","unit":"kg","stock":14.2,"low":5,"cost":240,"group":"Meat","isLow":false,"value":3408,"dishes":4},
  {"id":"s6","name":"Milk","unit":"l","stock":20,"low":8,"cost":56,"group":"Dairy","isLow":false,"value":1120,"dishes":3},
  {"id":"s1","name":"Paneer","unit":"kg","stock":8.4,"low":3,"cost":380,"group":"Dairy","isLow":false,"value":3192,"dishes":3},
  {"id":"s7","name":"Takeaway boxes","unit":"box","stock":6,"low":2,"cost":1065,"group":"Packing","isLow":false,"value":6390,"dishes":0}]}
""";

    /// <summary>
    /// GST return data for the period. The document series gives 187 issued minus 3 cancelled = 184
    /// net, which matches the top-level bills and cancelled counts. The tax totals repeat Report's
    /// GST figures, and issues holds plain-text warnings for display.
    /// </summary>
    private const string Gstr = """
{"success":true,"registered":true,"gstin":"18ABCDE1234F1Z5","period":"122026","kind":"quarter","label":"Oct–Dec 2026","from":"2026-10-01","to":"2026-11-05","bills":184,"cancelled":3,
 "summary":{"taxable":88228.57,"cgst":2205.71,"sgst":2205.72,"igst":0,"tax":4411.43,"untaxed":0,"byRate":[{"rate":5,"taxable":88228.57,"cgst":2205.71,"sgst":2205.72,"igst":0}],
   "documents":[{"from":"RB0001","to":"RB0187","issued":187,"cancelled":3,"net":184}]},
 "issues":["3 numbers in this period have no bill or credit note behind them (RB0044, RB0102, RB0151) — deleted. The file counts them as cancelled in table 13 (documents issued), so the series reads unbroken."],
 "gstr1":{"gstin":"18ABCDE1234F1Z5","fp":"122026","b2cs":[{"sply_ty":"INTRA","typ":"OE","pos":"18","rt":5,"txval":88228.57,"camt":2205.71,"samt":2205.72,"csamt":0}],
   "hsn":{"hsn_b2c":[{"num":1,"hsn_sc":"996331","desc":"Butter Chicken","uqc":"NA","qty":0,"rt":5,"txval":88228.57,"iamt":0,"camt":2205.71,"samt":2205.72,"csamt":0}]},
   "doc_issue":{"doc_det":[{"doc_num":1,"docs":[{"num":1,"from":"RB0001","to":"RB0187","totnum":187,"cancel":3,"net_issue":184}]}]}},
 "gstr3b":{"gstin":"18ABCDE1234F1Z5","ret_period":"122026","sup_details":{"osup_det":{"txval":88228.57,"iamt":0,"camt":2205.71,"samt":2205.72,"csamt":0},"osup_nil_exmp":{"txval":0}},"inter_sup":{"unreg_details":[]}}}
""";

    /// <summary>
    /// Plan and upgrade offers, with GST added on top at gstPct 18. For 599 the GST is 107.82 and
    /// the payable amount is 706.82. For 1599 the GST is 287.82 and the payable amount is 1886.82.
    /// covers is false because the current plan's platforms list holds only mobile, while here
    /// names desktop.
    /// </summary>
    private const string PlanOffers = """
{"success":true,"plan":{"plan":"restro_1y","name":"Phone","active":true,"daysLeft":200,"platforms":["mobile"],"here":"desktop","covers":false,"price":599,"gstPct":18,"priceWithGst":707},
 "offers":[{"planId":"restro_1y","name":"Phone","platforms":["mobile"],"days":365,"price":599,"gst":107.82,"payable":706.82,"gstOnTop":true,"kind":"renew","extraDays":0},
           {"planId":"restro_all_1y","name":"Phone + Desktop","platforms":["mobile","desktop"],"days":365,"price":1599,"gst":287.82,"payable":1886.82,"gstOnTop":true,"kind":"upgrade","extraDays":74}],
 "offer":{"planId":"restro_1y","price":599,"gst":107.82,"payable":706.82,"gstOnTop":true},"payments":[]}
""";

    /// <summary>
    /// Fixed reply to any POST or PUT under /restro/expenses, whatever the request body held.
    /// </summary>
    private const string SavedExpense = """{"success":true,"expense":{"id":"e9","title":"Saved","amount":1,"kind":"other","method":"cash"}}""";
    /// <summary>
    /// Reply to any stock write. Its stock of 13.4 is the 8.4 from StockList plus the 5 kg the
    /// purchase reply reports as stocked, and its value is 13.4 × 380 = 5092.
    /// </summary>
    private const string SavedStock = """{"success":true,"item":{"id":"s1","name":"Paneer","unit":"kg","stock":13.4,"low":3,"cost":380,"group":"Dairy","isLow":false,"value":5092,"dishes":3}}""";
    /// <summary>
    /// Reply to any dish create or edit. It always returns item d1, whatever was sent.
    /// </summary>
    private const string SavedDish = """{"success":true,"item":{"id":"d1","category":"c1","name":"Paneer Tikka","price":180,"veg":"veg","variants":[{"name":"Half","price":180},{"name":"Full","price":260}]}}""";
    /// <summary>
    /// Reply to any category write. Id c7 and order 7 continue after the six categories in Menu.
    /// </summary>
    private const string SavedCategory = """{"success":true,"category":{"id":"c7","name":"Soups","order":7}}""";

    /// <summary>
    /// Served at /staff rather than under /restro. Each member has a role and a permissions list,
    /// some also carry discountMax, and one member is inactive.
    /// </summary>
    private const string Staff = """
{"success":true,"staff":[
  {"_id":"st1","name":"Rahul","phone":"9830044455","isActive":true,"role":"waiter","permissions":["tables","kot","billing"],"discountMax":10},
  {"_id":"st2","name":"Kitchen tablet","phone":"9830055566","isActive":true,"role":"kitchen","permissions":["kot"]},
  {"_id":"st3","name":"Priya","phone":"9830066677","isActive":true,"role":"cashier","permissions":["billing","invoices","tables","kot","menu","parties","payments","returns"]},
  {"_id":"st4","name":"Sunil","phone":"9830077788","isActive":false,"role":"waiter","permissions":["tables","kot"],"discountMax":0}]}
""";

    /// <summary>
    /// Returned both when the custom domain is set and when it is checked, so a check never moves
    /// status past "dns". The DELETE route replies with an empty domain object instead.
    /// </summary>
    private const string DomainDns = """
{"success":true,"domain":{"name":"menu.spiceroute.example","status":"dns","note":"menu.spiceroute.example does not point to Wellabex yet.","url":"https://menu.spiceroute.example/",
  "record":{"type":"A","host":"menu","value":"203.0.113.10"}}}
""";

    /// <summary>
    /// Item-wise sales. Category amounts add to 4800+8860+1140+3420 = 18220, and share is
    /// amount/18220 × 100, so 4800 gives 26.34. avgPrice is amount/qty, so 2560/12 gives 213.33.
    /// Each item's size rows add up to its total, and sales is 18220 − 420 discount = 17800. The
    /// last row has an empty item id and sits under the "gone" category.
    /// </summary>
    private const string Items = """
{"success":true,"totals":{"dishes":9,"qty":96,"amount":18220,"bills":37,"discount":420,"sales":17800},
 "categories":[
  {"id":"c1","name":"Starters","qty":22,"amount":4800,"dishes":3,"share":26.34},
  {"id":"c2","name":"Main course","qty":31,"amount":8860,"dishes":3,"share":48.63},
  {"id":"c3","name":"Breads","qty":34,"amount":1140,"dishes":2,"share":6.26},
  {"id":"gone","name":"Not on the menu now","qty":9,"amount":3420,"dishes":1,"share":18.77}],
 "items":[
  {"key":"d1","item":"d1","name":"Paneer Tikka","veg":"veg","category":"c1","categoryName":"Starters","qty":12,"amount":2560,"bills":10,"avgPrice":213.33,"share":14.05,
   "sizes":[{"variant":"Half","qty":7,"amount":1260,"bills":6},{"variant":"Full","qty":5,"amount":1300,"bills":4}]},
  {"key":"d2","item":"d2","name":"Chicken Tikka","veg":"nonveg","category":"c1","categoryName":"Starters","qty":6,"amount":1600,"bills":5,"avgPrice":266.67,"share":8.78,
   "sizes":[{"variant":"Half","qty":4,"amount":880,"bills":3},{"variant":"Full","qty":2,"amount":720,"bills":2}]},
  {"key":"d3","item":"d3","name":"Hara Bhara Kabab","veg":"veg","category":"c1","categoryName":"Starters","qty":4,"amount":640,"bills":3,"avgPrice":160,"share":3.51,"sizes":[{"variant":"","qty":4,"amount":640,"bills":3}]},
  {"key":"d7","item":"d7","name":"Butter Chicken","veg":"nonveg","category":"c2","categoryName":"Main course","qty":11,"amount":4620,"bills":9,"avgPrice":420,"share":25.36,
   "sizes":[{"variant":"Half","qty":6,"amount":1920,"bills":5},{"variant":"Full","qty":5,"amount":2700,"bills":4}]},
  {"key":"d6","item":"d6","name":"Dal Makhani","veg":"veg","category":"c2","categoryName":"Main course","qty":12,"amount":2160,"bills":11,"avgPrice":180,"share":11.86,"sizes":[{"variant":"","qty":12,"amount":2160,"bills":11}]},
  {"key":"d8","item":"d8","name":"Kadai Paneer","veg":"veg","category":"c2","categoryName":"Main course","qty":8,"amount":2080,"bills":7,"avgPrice":260,"share":11.42,"sizes":[{"variant":"","qty":8,"amount":2080,"bills":7}]},
  {"key":"d11","item":"d11","name":"Butter Naan","veg":"veg","category":"c3","categoryName":"Breads","qty":22,"amount":660,"bills":12,"avgPrice":30,"share":3.62,"sizes":[{"variant":"","qty":22,"amount":660,"bills":12}]},
  {"key":"d12","item":"d12","name":"Garlic Naan","veg":"veg","category":"c3","categoryName":"Breads","qty":12,"amount":480,"bills":6,"avgPrice":40,"share":2.63,"sizes":[{"variant":"","qty":12,"amount":480,"bills":6}]},
  {"key":"x9","item":"","name":"Special Thali","billedAs":"","veg":"veg","category":"gone","categoryName":"Not on the menu now","qty":9,"amount":3420,"bills":9,"avgPrice":380,"share":18.77,"sizes":[{"variant":"","qty":9,"amount":3420,"bills":9}]}]}
""";

    /// <summary>
    /// Record counts: the sales block for a sales-only wipe and the all block for a full one. Reset
    /// does not read these and replies with its own fixed numbers.
    /// </summary>
    private const string DataCounts = """
{"success":true,"sales":{"bills":42,"orders":51,"kots":63,"cancelledNumbers":2,"stockMovesBySales":120},
 "all":{"bills":42,"orders":51,"kots":63,"cancelledNumbers":2,"dishes":20,"categories":6,"photos":2,"stockItems":9,"stockMoves":160,"suppliers":3,"supplierBills":7,"expenses":5},
 "billPrefix":"RB","billSeq":42}
""";

    /// <summary>
    /// Wraps JSON as a UTF-8 application/json response. The status defaults to 200, and callers
    /// pass 201 for creates and 400 or 404 for errors. Because the int is cast to HttpStatusCode,
    /// any number passes through.
    /// </summary>
    private static HttpResponseMessage J(string json, int code = 200) =>
        new((HttpStatusCode)code) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>
    /// Current UTC time minus the given minutes, with milliseconds and a literal Z. For example,
    /// 2880 is two days back, 4320 is three days and 57600 is forty days. Fixtures call this on
    /// every request, so their timestamps move with the clock.
    /// </summary>
    private static string Iso(int minutesAgo)
        => DateTime.UtcNow.AddMinutes(-minutesAgo).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");

    /// <summary>
    /// Builds the table list by hand, one entry per table from 1 to TablesCount, using the saved
    /// edit or else defaults. Tables 3, 5, 7 and 10 carry fixed orders, so if TablesCount drops
    /// below one of those numbers, that order disappears. A count of 0 gives an empty array.
    /// </summary>
    private static string Tables()
    {
        // The array is opened here and closed at the return, so each loop pass only appends one
        // object.
        var sb = new StringBuilder("{\"success\":true,\"tables\":[");
        // Tables are numbered from 1, and ids follow as t1, t2 and so on. SaveTables and Qr rely
        // on that same pattern.
        for (var n = 1; n <= TablesCount; n++)
        {
            // A separator goes before every entry except the first, which keeps the array valid
            // for any count.
            if (n > 1) sb.Append(',');
            // Each fragment starts with a comma because it is appended right after the zone field.
            // Tables with no order get only status free.
            var order = n switch
            {
                3 => ",\"status\":\"occupied\",\"order\":{\"id\":\"o-t3\",\"no\":18,\"food\":560,\"items\":6,\"since\":\"" + Iso(34) + "\",\"guests\":4,\"kotsPending\":1}",
                5 => ",\"status\":\"billing\",\"order\":{\"id\":\"o-t5\",\"no\":19,\"food\":1240,\"items\":9,\"since\":\"" + Iso(62) + "\",\"guests\":6,\"label\":\"Birthday\"}",
                7 => ",\"status\":\"occupied\",\"order\":{\"id\":\"o-t7\",\"no\":21,\"food\":380,\"items\":3,\"since\":\"" + Iso(8) + "\",\"guests\":2,\"guestWaiting\":true}",
                10 => ",\"status\":\"occupied\",\"order\":{\"id\":\"o-t10\",\"no\":22,\"food\":720,\"items\":5,\"since\":\"" + Iso(21) + "\",\"guests\":3,\"kotsPending\":2}",
                _ => ",\"status\":\"free\"",
            };
            // Filled from one branch or the other below, and then written into the table object.
            string name, zone; int seats;
            // Looked up by "t" plus the number, so an edit saved under any other id is stored but
            // never shown here.
            if (!Edits.TryGetValue($"t{n}", out var edited))
            {
                // Tables 1 to 8 default to Hall and tables 9 and up to Terrace, so table 9 is
                // Terrace and table 4 is Hall.
                zone = n <= 8 ? "Hall" : "Terrace";
                // Every third table (3, 6, 9, 12) defaults to 6 seats and the rest to 4.
                seats = n % 3 == 0 ? 6 : 4;
                // An empty name means the table has no custom name.
                name = "";
            }
            else
            {
                // A saved edit replaces all three fields at once and is not merged with the
                // defaults. SaveTables has already filled any missing parts with "" and 4 seats.
                name = edited.name; zone = edited.zone; seats = edited.seats;
            }
            // Name and zone can come from a request body, so JsonValue encodes them to escape
            // quotes and backslashes. The other fields are numbers or built here.
            sb.Append($"{{\"id\":\"t{n}\",\"no\":{n},\"name\":{JsonValue.Create(name).ToJsonString()},\"seats\":{seats},\"zone\":{JsonValue.Create(zone).ToJsonString()}{order}}}");
        }
        return sb.Append("]}").ToString();
    }

    /// <summary>
    /// Open orders that have no table. Their numbers 23 to 25 follow the table orders 18 to 22, and
    /// since is a few minutes back from now.
    /// </summary>
    private static string Running() => $$"""
{"success":true,"orders":[
  {"id":"o-p1","no":23,"kind":"takeaway","food":450,"items":3,"since":"{{Iso(6)}}","customer":"Rahul"},
  {"id":"o-p2","no":24,"kind":"delivery","food":690,"items":4,"since":"{{Iso(15)}}","customer":"Neha"},
  {"id":"o-q1","no":25,"kind":"counter","food":120,"items":2,"since":"{{Iso(2)}}"}]}
""";

    /// <summary>
    /// Returned for any GET of a single order other than the o-new ones, whatever id is asked for.
    /// The lines add up to 260+180+120 = 560 food and 1+1+4 = 6 items, which matches table 3 in
    /// Tables and the Quote bill.
    /// </summary>
    private static string OrderT3() => $$$"""
{"success":true,"order":{"id":"o-t3","no":18,"kind":"dine","tableId":"t3","tableNo":3,"guests":4,"status":"open","accepted":true,"createdAt":"{{{Iso(34)}}}",
  "lines":[
    {"id":"l1","item":"d1","name":"Paneer Tikka","variant":"Full","qty":1,"price":260,"amount":260,"veg":"veg","status":"preparing","kotNo":12},
    {"id":"l2","item":"d6","name":"Dal Makhani","qty":1,"price":180,"amount":180,"veg":"veg","status":"ready","kotNo":12},
    {"id":"l3","item":"d11","name":"Butter Naan","qty":4,"price":30,"amount":120,"veg":"veg","status":"served","kotNo":11}],
  "kots":[{"id":"k11","no":11,"status":"served"},{"id":"k12","no":12,"status":"preparing"}],"food":560,"items":6}}
""";

    // What the server gives back the instant a new ticket exists, before any dish is
    // on it. No tableNo: the ticket is counter and takeaway, never somebody's table.
    private static string NewOrder(string kind) =>
        $"{{\"success\":true,\"order\":{{\"id\":\"o-new-{kind}\",\"no\":26,\"kind\":\"{kind}\",\"status\":\"open\",\"accepted\":true,\"createdAt\":\"{Iso(0)}\",\"lines\":[],\"food\":0,\"items\":0}}}}";

    /// <summary>
    /// One page of eight past bills, with more false, so paging stops after the first fetch.
    /// </summary>
    private static string History()
    {
        var sb = new StringBuilder("{\"success\":true,\"page\":0,\"more\":false,\"bills\":[");
        // Indexed by j: odd j leaves the customer empty, and how picks each bill's payment method.
        var who = new[] { "Rahul", "", "Neha", "", "Imran", "", "Priya", "" };
        var how = new[] { "cash", "upi", "card", "cash", "upi", "split", "cash", "upi" };
        // j runs from 0 to 7, and every per-bill value below is derived from it.
        for (var j = 0; j < 8; j++)
        {
            if (j > 0) sb.Append(',');
            // Totals rise by 135 per bill: 240 for j=0 up to 1185 for j=7.
            var total = 240 + j * 135;
            // Only j=5 is a split bill. Its total is 240 + 675 = 915, divided into 715 cash and
            // 200 UPI, so the parts always add back to the total.
            var split = how[j] == "split" ? $",\"splits\":[{{\"method\":\"cash\",\"amount\":{total - 200}}},{{\"method\":\"upi\",\"amount\":200}}]" : "";
            // The bill number counts down from RB0042 to RB0035 through the 0000 format. Kind
            // cycles dine, takeaway, counter, and only dine bills (j = 0, 3, 6) get table 3, 6 or
            // 9, while the others get 0. Every bill carries the id o-t3.
            sb.Append($"{{\"id\":\"o-t3\",\"billNo\":\"RB{42 - j:0000}\",\"no\":{40 - j},\"kind\":\"{(j % 3 == 0 ? "dine" : j % 3 == 1 ? "takeaway" : "counter")}\",\"tableNo\":{(j % 3 == 0 ? 3 + j : 0)},");
            // Bills are spaced 37 minutes apart starting 20 minutes back, and only j=6 is marked
            // cancelled.
            sb.Append($"\"at\":\"{Iso(20 + j * 37)}\",\"customer\":\"{who[j]}\",\"total\":{total},\"method\":\"{how[j]}\"{split},\"status\":\"{(j == 6 ? "cancelled" : "billed")}\"}}");
        }
        return sb.Append("]}").ToString();
    }

    /// <summary>
    /// Credit owed by two customers: 460 + 180 = 640. The 460 is the two bills that DuesOf lists,
    /// 360 + 100, and the collect reply brings it down to 460 − 400 = 60.
    /// </summary>
    private static string Dues() => $$"""
{"success":true,"total":640,"people":2,"customers":[
  {"phone":"9830011111","name":"Ravi Das","due":460,"bills":2,"oldest":"{{Iso(2880)}}","last":"{{Iso(60)}}"},
  {"phone":"9830022222","name":"Mina Bora","due":180,"bills":1,"oldest":"{{Iso(4320)}}","last":"{{Iso(4320)}}"}]}
""";

    // One person's bills. One of them is only part on the slate: 80 was paid at the
    // counter when RB0039 was made.
    private static string DuesOf() => $$"""
{"success":true,"phone":"9830011111","name":"Ravi Das","due":460,"udhaar":460,"collected":0,"bills":[
  {"id":"i1","billNo":"RB0031","at":"{{Iso(2880)}}","total":360,"udhaar":360,"paid":0,"due":360,"paidAtCounter":0,"status":"unpaid","collections":[]},
  {"id":"i2","billNo":"RB0039","at":"{{Iso(60)}}","total":180,"udhaar":100,"paid":0,"due":100,"paidAtCounter":80,"status":"unpaid","collections":[]}]}
""";

    /// <summary>
    /// The listed amounts add to 3800+2450+5200+1800+1000 = 14250, which is the total. Each
    /// gstAmount is the tax inside the amount, for example 3800 × 5/105 = 180.95 and 1800 × 18/118
    /// = 274.58.
    /// </summary>
    private static string Expenses() => $$"""
{"success":true,"from":"2026-11-01","to":"2026-11-05","total":14250,"gst":620,
 "kinds":[{"key":"groceries","label":"Vegetables and groceries"},{"key":"gas","label":"Gas"},{"key":"salary","label":"Staff salary"},{"key":"rent","label":"Rent"},{"key":"electricity","label":"Electricity"},{"key":"water","label":"Water"},{"key":"repairs","label":"Repairs"},{"key":"packaging","label":"Packaging"},{"key":"transport","label":"Transport"},{"key":"marketing","label":"Marketing"},{"key":"other","label":"Other"}],
 "expenses":[
  {"id":"e1","title":"Gas cylinders (2)","amount":3800,"kind":"gas","method":"cash","date":"{{Iso(60)}}","gst":true,"gstRate":5,"gstAmount":180.95,"vendorGstin":"18AAACI1234F1Z2","billNo":"IOC-5521"},
  {"id":"e2","title":"Vegetables","amount":2450,"kind":"groceries","method":"cash","date":"{{Iso(1500)}}"},
  {"id":"e3","title":"Electricity bill","amount":5200,"kind":"electricity","method":"upi","date":"{{Iso(2900)}}","note":"October"},
  {"id":"e4","title":"Takeaway boxes","amount":1800,"kind":"packaging","method":"upi","date":"{{Iso(4300)}}","gst":true,"gstRate":18,"gstAmount":274.58},
  {"id":"e5","title":"Kitchen tap repair","amount":1000,"kind":"repairs","method":"cash","date":"{{Iso(5800)}}"}]}
""";

    // The Stock screen reads the item and its moves straight back. Paneer, 8.4 kg left,
    // with every way of arriving at that number written down, newest first.
    private static string Moves() => $$"""
{"success":true,"item":{"id":"s1","name":"Paneer","unit":"kg","stock":8.4,"low":3,"cost":380,"group":"Dairy","isLow":false,"value":3192},"moves":[
  {"id":"m6","kind":"sale","qty":-0.4,"after":8.4,"bill":"RB0212","by":"Sohel","at":"{{Iso(25)}}"},
  {"id":"m5","kind":"sale","qty":-0.2,"after":8.8,"bill":"RB0209","by":"Asha","at":"{{Iso(70)}}"},
  {"id":"m4","kind":"in","qty":5,"after":9,"note":"From Ramesh Dairy","by":"Asha Verma","at":"{{Iso(300)}}"},
  {"id":"m3","kind":"waste","qty":-0.5,"after":4,"note":"Spoilt","by":"Asha Verma","at":"{{Iso(1500)}}"},
  {"id":"m2","kind":"void","qty":0.2,"after":4.5,"bill":"RB0188","by":"Asha Verma","at":"{{Iso(1700)}}"},
  {"id":"m1","kind":"opening","qty":4.3,"after":4.3,"note":"Opening stock","by":"Asha Verma","at":"{{Iso(4000)}}"}]}
""";

    /// <summary>
    /// Kitchen tickets in new, preparing and ready states. Their table and order numbers match the
    /// open orders at tables 7, 10 and 3 and takeaway order 23.
    /// </summary>
    private static string Kots() => $$"""
{"success":true,"kots":[
  {"id":"k21","no":21,"status":"new","kind":"dine","tableNo":7,"orderNo":21,"by":"Sohel","at":"{{Iso(2)}}","lines":[{"name":"Paneer Tikka","variant":"Full","qty":1},{"name":"Butter Naan","qty":4,"notes":"less butter"}]},
  {"id":"k22","no":22,"status":"new","kind":"takeaway","orderNo":23,"at":"{{Iso(1)}}","lines":[{"name":"Chicken Biryani","qty":2,"addons":["Extra raita"]}]},
  {"id":"k19","no":19,"status":"preparing","kind":"dine","tableNo":10,"orderNo":22,"by":"Asha","at":"{{Iso(9)}}","lines":[{"name":"Butter Chicken","variant":"Half","qty":1},{"name":"Garlic Naan","qty":3}]},
  {"id":"k17","no":17,"status":"ready","kind":"dine","tableNo":3,"orderNo":18,"at":"{{Iso(16)}}","lines":[{"name":"Dal Makhani","qty":1}]}]}
""";

    /// <summary>
    /// Each supplier's due is bought minus paid, for example 42600 − 30150 = 12450. The header due
    /// adds these up: 12450 + 6000 + 0 = 18450.
    /// </summary>
    private static string Suppliers() => $$"""
{"success":true,"due":18450,"suppliers":[
  {"id":"sp1","name":"Ramesh Vegetables","phone":"9830011111","supplies":"Vegetables","gstin":"","bought":42600,"paid":30150,"due":12450,"bills":9,"lastAt":"{{Iso(1200)}}"},
  {"id":"sp2","name":"Assam Poultry","phone":"9830022233","supplies":"Chicken, eggs","gstin":"18AAACA1111A1Z5","bought":61200,"paid":55200,"due":6000,"bills":12,"lastAt":"{{Iso(2640)}}"},
  {"id":"sp3","name":"Indane Gas Agency","phone":"9830033344","supplies":"Gas","gstin":"18AAACI2222B1Z7","bought":9600,"paid":9600,"due":0,"bills":4,"lastAt":"{{Iso(8640)}}"}]}
""";

    // One person's ledger, newest first, the opening block last.
    private static string SupplierOne() => $$"""
{"success":true,"supplier":{"id":"sp1","name":"Ramesh Vegetables","phone":"9830011111","supplies":"Vegetables","gstin":"","address":"Fancy Bazar, Guwahati","bought":42600,"paid":30150,"due":12450,"bills":9},
 "bills":[
  {"id":"pb9","supplierId":"sp1","supplier":"Ramesh Vegetables","billNo":"RV-2288","date":"{{Iso(1200)}}","amount":4650,"gst":0,"paid":0,"due":4650,"status":"pending",
   "items":[{"name":"Onion","qty":40,"unit":"kg","price":32,"total":1280},{"name":"Tomato","qty":30,"unit":"kg","price":28,"total":840},{"name":"Capsicum","qty":12,"unit":"kg","price":80,"total":960}],"payments":[]},
  {"id":"pb8","supplierId":"sp1","supplier":"Ramesh Vegetables","billNo":"RV-2261","date":"{{Iso(4320)}}","amount":5300,"gst":0,"paid":2000,"due":3300,"status":"partial",
   "items":[{"name":"Potato","qty":50,"unit":"kg","price":24,"total":1200}],"payments":[{"amount":2000,"method":"upi","date":"{{Iso(2880)}}"}]},
  {"id":"pb1","supplierId":"sp1","supplier":"Ramesh Vegetables","billNo":"Opening","date":"{{Iso(57600)}}","amount":4500,"gst":0,"paid":0,"due":4500,"status":"pending","opening":true}]}
""";

    // Three purchase bills over the last month.
    private static string Purchases() => $$"""
{"success":true,"days":30,"total":28940,"gst":1265,"bills":[
  {"id":"pb9","supplierId":"sp1","supplier":"Ramesh Vegetables","billNo":"RV-2288","date":"{{Iso(1200)}}","amount":4650,"gst":0,"paid":0,"due":4650,"status":"pending","items":[{"name":"Onion","qty":40,"unit":"kg","price":32,"total":1280}]},
  {"id":"pc4","supplierId":"sp2","supplier":"Assam Poultry","billNo":"AP/0412","date":"{{Iso(2640)}}","amount":6300,"gst":300,"taxable":6000,"gstRate":5,"cgst":150,"sgst":150,"supplierGstin":"18AAACA1111A1Z5","gstReady":true,"paid":6300,"due":0,"status":"paid",
   "items":[{"name":"Chicken","qty":30,"unit":"kg","price":200,"total":6000}],"payments":[{"amount":6300,"method":"bank","date":"{{Iso(2640)}}"}]},
  {"id":"pd2","supplierId":"sp3","supplier":"Indane Gas Agency","billNo":"","date":"{{Iso(8640)}}","amount":2400,"gst":366,"taxable":2034,"gstRate":18,"cgst":183,"sgst":183,"supplierGstin":"18AAACI2222B1Z7","gstReady":false,"paid":2400,"due":0,"status":"paid","payments":[{"amount":2400,"method":"cash","date":"{{Iso(8640)}}"}]}]}
""";

    /// <summary>
    /// Reads the request body synchronously by blocking on the async read. With no content it
    /// returns "", which Obj turns into null.
    /// </summary>
    private static string Body(HttpRequestMessage r) =>
        r.Content is null ? "" : r.Content.ReadAsStringAsync().GetAwaiter().GetResult();

    /// <summary>
    /// Parses into a JsonObject, or returns null when the text is invalid (including empty) or its
    /// root is not an object. Callers use ?[...] on the result, so a bad body just leaves state
    /// alone.
    /// </summary>
    private static JsonObject? Obj(string s)
    { try { return JsonNode.Parse(s) as JsonObject; } catch { return null; } }

    // What the screen asks for after saving and again on every refresh: the live
    // count, defaulting to twelve the way a restaurant that never set it does.
    private static string MeNow() => Me
        .Replace("\"tablesCount\":12", $"\"tablesCount\":{TablesCount}")
        .Replace("\"guestOrders\":true", "\"guestOrders\":" + (GuestOrders ? "true" : "false"));

    /// <summary>
    /// Takes only tablesCount from the outlet body and ignores every other field. The reply is the
    /// profile with the new count applied.
    /// </summary>
    private static string SaveOutlet(string body)
    {
        // The value is null when the body or the field is missing, and the count then stays as it
        // was.
        var n = Obj(body)?["tablesCount"];
        // Read as a double so that both 12 and 12.0 are accepted, then cut to an int and kept
        // within 0 to 200. For example, 15.7 becomes 15, 500 becomes 200 and −3 becomes 0.
        if (n is not null) TablesCount = Math.Clamp((int)n.GetValue<double>(), 0, 200);
        // MeNow swaps the literal 12 in Me for the stored count, so the reply shows the value just
        // saved.
        return MeNow();
    }

    /// <summary>
    /// Takes only guestOrders from the settings body. MeNow then writes the flag back into the
    /// profile text.
    /// </summary>
    private static string SaveSettings(string body)
    {
        // A missing field or an unparseable body leaves GuestOrders unchanged.
        var g = Obj(body)?["guestOrders"];
        if (g is not null) GuestOrders = g.GetValue<bool>();
        return MeNow();
    }

    /// <summary>
    /// Stores per-table name, zone and seats in Edits. The reply is the whole rebuilt list, so the
    /// client sees its change merged with the untouched tables.
    /// </summary>
    private static string SaveTables(string body)
    {
        // Anything other than an array under tables is ignored, and OfType skips array entries
        // that are not objects.
        if (Obj(body)?["tables"] is JsonArray arr)
            foreach (var t in arr.OfType<JsonObject>())
            {
                // A missing id becomes empty, and entries with an empty id are skipped.
                var id = t["id"]?.GetValue<string>() ?? "";
                // The same id saved again overwrites its earlier entry. A missing name or zone is
                // stored as "", missing seats as 4, and fractional seats are truncated.
                if (id.Length > 0) Edits[id] = (t["name"]?.GetValue<string>() ?? "", t["zone"]?.GetValue<string>() ?? "",
                    (int)(t["seats"]?.GetValue<double>() ?? 4));
            }
        // The rebuilt list includes only tables up to TablesCount, so an edit for a higher number
        // is kept but not returned.
        return Tables();
    }

    /// <summary>
    /// QR list with one link per table, built with the same 1 to TablesCount loop as Tables, so
    /// both lists have the same length. The PUT slug route returns this same list.
    /// </summary>
    private static string Qr()
    {
        var sb = new StringBuilder("{\"success\":true,\"slug\":\"spice-route\",\"name\":\"Spice Route\",\"menuUrl\":\"https://wellabex.example/m/spice-route\",\"wellabexUrl\":\"https://wellabex.example/m/spice-route\",\"domain\":{},\"tables\":[");
        for (var n = 1; n <= TablesCount; n++)
        {
            if (n > 1) sb.Append(',');
            // Only the edited name is used here, and zone and seats are not part of a QR entry.
            string name = Edits.TryGetValue($"t{n}", out var e) ? e.name : "";
            // The 00 format pads the table number to two digits in the query value: 3 gives 03, 12
            // stays 12, and 100 gives 100.
            sb.Append($"{{\"id\":\"t{n}\",\"no\":{n},\"name\":{JsonValue.Create(name).ToJsonString()},\"url\":\"https://wellabex.example/m/spice-route?t=k{n:00}x\"}}");
        }
        return sb.Append("]}").ToString();
    }

    /// <summary>
    /// Activity log page. The per-kind counts add to 15, which equals all, but only ten rows are
    /// returned and more is true. An empty group means no kind filter is applied.
    /// </summary>
    private static string Audit() => $$$"""
{"success":true,"group":"","page":0,"more":true,
 "counts":{"cancel":1,"discount":3,"payment":1,"kitchen":2,"guest":3,"menu":2,"stock":1,"money":1,"staff":0,"settings":1,"data":0,"all":15},
 "rows":[
  {"id":"a1","at":"{{{Iso(5)}}}","kind":"guest","what":"Accepted Table 7's order from the menu: 2 × Butter Naan, 1 × Dal Makhani","by":{"name":"Rahul","role":"waiter"},"ref":"o-t7","no":"21","amount":240},
  {"id":"a2","at":"{{{Iso(12)}}}","kind":"discount","what":"Discount 10% on bill RB0041 (Weekday 10%)","by":{"name":"Priya","role":"cashier"},"amount":84},
  {"id":"a3","at":"{{{Iso(26)}}}","kind":"cancel","what":"Bill RB0039 cancelled: the guest left before eating","by":{"name":"Asha Verma","role":"owner"},"amount":560},
  {"id":"a4","at":"{{{Iso(40)}}}","kind":"kitchen","what":"Took 1 × Butter Chicken (Full) off Table 3 after its KOT went","by":{"name":"Rahul","role":"waiter"},"amount":540},
  {"id":"a5","at":"{{{Iso(55)}}}","kind":"payment","what":"Bill RB0036 paid by UPI, not cash","by":{"name":"Priya","role":"cashier"},"amount":720},
  {"id":"a6","at":"{{{Iso(80)}}}","kind":"menu","what":"Changed Paneer Tikka's price: Full ₹240 → ₹260","by":{"name":"Asha Verma","role":"owner"}},
  {"id":"a7","at":"{{{Iso(95)}}}","kind":"stock","what":"Wasted 0.5 kg Paneer: spoilt","by":{"name":"Kitchen tablet","role":"kitchen"},"amount":190},
  {"id":"a8","at":"{{{Iso(130)}}}","kind":"money","what":"Expense: Gas cylinder, paid in cash","by":{"name":"Asha Verma","role":"owner"},"amount":2400},
  {"id":"a9","at":"{{{Iso(170)}}}","kind":"settings","what":"Changed the tables: table 1 named Garden 1 in Garden, 6 seats","by":{"name":"Asha Verma","role":"owner"}},
  {"id":"a10","at":"{{{Iso(200)}}}","kind":"guest","what":"Turned down a menu order from Table 9: 1 × Mutton Rogan Josh","by":{"name":"Rahul","role":"waiter"},"amount":420}]}
""";

    // Two orders waiting to be taken and one table cooking.
    private static string QrOrders() => $$$"""
{"success":true,
 "waiting":[
  {"id":"o-t7","no":21,"kind":"dine","tableNo":7,"where":"Table 7","state":"waiting","source":"qr","customer":{"name":"Meera","phone":"9830099911"},"guestAt":"{{{Iso(3)}}}",
   "items":3,"food":380,"guestItems":3,"guestFood":380,"guestDishes":["2 × Butter Naan","1 × Dal Makhani"],"notes":"less spicy"},
  {"id":"o-q2","no":26,"kind":"takeaway","where":"Takeaway · Arjun","state":"waiting","source":"qr","customer":{"name":"Arjun","phone":"9830088822"},"guestAt":"{{{Iso(1)}}}",
   "items":2,"food":350,"guestItems":2,"guestFood":350,"guestDishes":["1 × Chicken Biryani","1 × Sweet Lassi"]}],
 "live":[
  {"id":"o-t10","no":22,"kind":"dine","tableNo":10,"where":"Table 10","state":"cooking","guestAt":"{{{Iso(21)}}}","acceptedAt":"{{{Iso(20)}}}","items":5,"food":720,"guestItems":5,"guestFood":720},
  {"id":"o-t4","no":20,"kind":"dine","tableNo":4,"where":"Table 4","state":"served","guestAt":"{{{Iso(48)}}}","acceptedAt":"{{{Iso(46)}}}","items":6,"food":980,"guestItems":4,"guestFood":640}],
 "past":[
  {"id":"o-x1","no":15,"kind":"dine","where":"Table 2","state":"billed","billNo":"RB0038","total":1260,"guestAt":"{{{Iso(130)}}}","billedAt":"{{{Iso(95)}}}","guestFood":1080,"guestDishes":["2 × Paneer Tikka (Half)","4 × Butter Naan"]},
  {"id":"o-x2","no":17,"kind":"dine","where":"Table 9","state":"declined","guestAt":"{{{Iso(200)}}}","declinedAt":"{{{Iso(199)}}}","guestFood":420,"guestDishes":["1 × Mutton Rogan Josh"]},
  {"id":"o-x3","no":12,"kind":"takeaway","where":"Takeaway · Neha","state":"billed","billNo":"RB0033","total":690,"guestAt":"{{{Iso(260)}}}","billedAt":"{{{Iso(240)}}}","guestFood":690,"guestDishes":["1 × Veg Biryani","2 × Gulab Jamun"]}],
 "stats":{"placed":7,"waitingNow":2,"accepted":4,"declined":1,"billed":2,"sales":1950,"avgBill":975,"guestFood":3610,"guestItems":19,"share":10.5,"allSales":18640,"avgAcceptSecs":95,
  "topDishes":[{"name":"Butter Naan","qty":8,"amount":240},{"name":"Paneer Tikka","variant":"Half","qty":2,"amount":360},{"name":"Chicken Biryani","qty":1,"amount":280}],
  "byHour":[{"hour":12,"orders":1},{"hour":13,"orders":3},{"hour":20,"orders":3}],
  "places":[{"where":"Table 7","orders":2},{"where":"Takeaway","orders":2},{"where":"Table 2","orders":1}]}}
""";

    /// <summary>
    /// Data wipe: checks the password first, then chooses the reply by mode, with nothing actually
    /// cleared.
    /// </summary>
    private static HttpResponseMessage Reset(string body)
    {
        // A null result (missing or bad body) gives a null password and a null mode below.
        var o = Obj(body);
        var entered = o?["password"]?.GetValue<string>();
        // Only the literal value "wrong" is rejected, with a 400 and code BAD_PASSWORD. Any other
        // value, or none, goes through.
        if (entered == "wrong")
            return J("{\"success\":false,\"code\":\"BAD_PASSWORD\",\"message\":\"That password is not right.\"}", 400);
        // Mode "all" gets the full-wipe reply. Any other mode, or none, gets the sales-only reply.
        return J(o?["mode"]?.GetValue<string>() == "all"
            ? """{"success":true,"mode":"all","cleared":{"bills":42,"orders":51,"dishes":20},"total":380,"stockPutBack":0,"keepNumbers":false}"""
            : """{"success":true,"mode":"sales","cleared":{"bills":42,"orders":51,"kots":63},"total":158,"stockPutBack":9,"keepNumbers":false}""");
    }

    /// <summary>
    /// While true, SendAsync throws before routing, so every request fails until it is set back to
    /// false.
    /// </summary>
    public static bool LineDown { get; set; }
    /// <summary>
    /// Defaults to 12 to match the literal that MeNow replaces in Me. SaveOutlet keeps it within 0
    /// to 200.
    /// </summary>
    public static int TablesCount { get; set; } = 12;
    /// <summary>
    /// Keyed by table id, for example t3. Entries remain after TablesCount shrinks and show again
    /// once the count grows back past them.
    /// </summary>
    public static readonly Dictionary<string, (string name, string zone, int seats)> Edits = new();
    /// <summary>
    /// Written by SaveSettings and read only through MeNow.
    /// </summary>
    public static bool GuestOrders { get; set; } = true;

    /// <summary>
    /// Strips everything up to "/api", then matches the method and path together in one switch
    /// expression. The first arm that matches wins.
    /// </summary>
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
    {
        // Assigned once by the switch and returned as an already-completed task.
        HttpResponseMessage resp;
        // The pull has to be able to fail: the self-check puts the line down.
        if (LineDown)
            throw new HttpRequestException("The self-check pulled the line");
        // AbsolutePath excludes the query string, so parameters such as a date range never affect
        // which reply comes back.
        var path = r.RequestUri!.AbsolutePath;
        // Compared as exact uppercase method names against the switch arms.
        var verb = r.Method.Method;
        // Ordinal search for the first "/api/".
        var i = path.IndexOf("/api/", StringComparison.Ordinal);
        // Slicing from i+4 keeps the slash after api, so "/api/restro/me" becomes "/restro/me".
        // Without "/api/" the whole path is matched as it stands.
        if (i >= 0) path = path[(i + 4)..];

        // Arms are tried from the top, so specific routes sit before broader ones. The o-new order
        // ids come before the generic single-order GET, stock moves before stock writes, and
        // supplier pay before generic supplier writes. Any POST ending in /decline is caught early
        // whatever its prefix. GET /restro/live answers 404, and anything unmatched falls through
        // to 200 with success true.
        resp = (verb, path) switch
        {
            ("GET", "/restro/me") => J(MeNow(), 200),
            ("PUT", "/restro/outlet") => J(SaveOutlet(Body(r)), 200),
            ("PUT", "/restro/outlet/settings") => J(SaveSettings(Body(r)), 200),
            ("PUT", "/restro/tables") => J(SaveTables(Body(r)), 200),
            ("GET", "/restro/qr") => J(Qr(), 200),
            ("PUT", "/restro/outlet/slug") => J(Qr(), 200),
            ("PUT", "/restro/outlet/domain") => J(DomainDns, 200),
            ("POST", "/restro/outlet/domain/check") => J(DomainDns, 200),
            ("DELETE", "/restro/outlet/domain") => J("{\"success\":true,\"domain\":{}}", 200),
            ("GET", "/restro/reports/items") => J(Items, 200),
            ("GET", "/restro/audit") => J(Audit(), 200),
            ("GET", "/restro/qr-orders") => J(QrOrders(), 200),
            ("GET", "/restro/data") => J(DataCounts, 200),
            ("POST", "/restro/data/reset") => Reset(Body(r)),
            _ when verb == "POST" && path.EndsWith("/decline", StringComparison.Ordinal)
                => J("{\"success\":true,\"order\":{\"id\":\"o-x2\",\"status\":\"cancelled\"}}"),
            ("GET", "/restro/menu") => J(Menu, 200),
            ("GET", "/restro/tables") => J(Tables(), 200),
            ("GET", "/restro/orders") => J(Running(), 200),
            ("POST", "/restro/orders") => J(NewOrder("counter")),
            ("GET", "/restro/today") => J("{\"success\":true,\"today\":{\"sales\":18640,\"bills\":37,\"openTables\":4,\"openOrders\":7,\"tables\":12,\"kotsPending\":3,\"qrOrders\":2}}"),
            ("GET", "/restro/pulse") => J("{\"success\":true,\"now\":\"" + Iso(0) + "\"}"),
            ("GET", "/restro/live") => J("{}", 404),
            _ when verb == "GET" && path.StartsWith("/restro/orders/o-new", StringComparison.Ordinal)
                => J(NewOrder("counter")),
            _ when verb == "GET" && path.StartsWith("/restro/orders/", StringComparison.Ordinal)
                => J(OrderT3() ),
            _ when verb == "POST" && path.EndsWith("/quote", StringComparison.Ordinal) => J(Quote),
            _ when verb == "GET" && path == "/restro/history" => J(History()),
            _ when verb == "GET" && path == "/restro/dues" => J(Dues()),
            _ when verb == "GET" && path.StartsWith("/restro/dues/", StringComparison.Ordinal) => J(DuesOf()),
            _ when verb == "POST" && path.StartsWith("/restro/dues/", StringComparison.Ordinal) && path.EndsWith("/collect", StringComparison.Ordinal)
                => J("{\"success\":true,\"collected\":400,\"method\":\"cash\",\"due\":60}", 201),
            _ when verb == "GET" && path == "/restro/kots" => J(Kots()),
            _ when verb == "GET" && path == "/restro/reports" => J(Report),
            _ when verb == "GET" && path == "/restro/expenses" => J(Expenses()),
            _ when (verb == "POST" || verb == "PUT") && path.StartsWith("/restro/expenses", StringComparison.Ordinal)
                => J(SavedExpense, 201),
            _ when verb == "GET" && path == "/restro/stock" => J(StockList),
            _ when verb == "GET" && path.StartsWith("/restro/stock/", StringComparison.Ordinal) && path.EndsWith("/moves", StringComparison.Ordinal)
                => J(Moves()),
            _ when (verb == "POST" || verb == "PUT") && path.StartsWith("/restro/stock", StringComparison.Ordinal) => J(SavedStock, 201),
            ("GET", "/restro/suppliers") => J(Suppliers()),
            _ when verb == "GET" && path.StartsWith("/restro/suppliers/", StringComparison.Ordinal) => J(SupplierOne()),
            _ when verb == "POST" && path.StartsWith("/restro/suppliers/", StringComparison.Ordinal) && path.EndsWith("/pay", StringComparison.Ordinal)
                => J("{\"success\":true,\"settled\":[{\"id\":\"pb1\",\"billNo\":\"Opening\",\"amount\":4500}]}", 201),
            _ when (verb == "POST" || verb == "PUT") && path.StartsWith("/restro/suppliers", StringComparison.Ordinal)
                => J("{\"success\":true,\"supplier\":{\"id\":\"sp9\",\"name\":\"New Supplier\",\"phone\":\"\",\"supplies\":\"\",\"bought\":0,\"paid\":0,\"due\":0,\"bills\":0}}", 201),
            ("GET", "/restro/purchases") => J(Purchases()),
            _ when verb == "POST" && path == "/restro/purchases" => J("{\"success\":true,\"bill\":{\"id\":\"pb10\",\"billNo\":\"RV-2291\",\"amount\":2331},\"stocked\":[{\"id\":\"s1\",\"name\":\"Paneer\",\"qty\":5,\"unit\":\"kg\"}],\"skipped\":[]}", 201),
            ("GET", "/restro/gstr") => J(Gstr),
            ("GET", "/restro/accounts") => J(Accounts),
            ("GET", "/restro/plan") => J(PlanOffers),
            ("GET", "/staff") => J(Staff),
            _ when (verb == "POST" || verb == "PUT") && path.StartsWith("/restro/menu/items", StringComparison.Ordinal) => J(SavedDish, 201),
            _ when (verb == "POST" || verb == "PUT") && path.StartsWith("/restro/menu/categories", StringComparison.Ordinal) => J(SavedCategory, 201),
            _ when verb == "POST" && path == "/restro/offline/bills"
                => J("{\"success\":true,\"billNo\":\"RB0043\",\"invoiceId\":\"i-off\"}", 201),
            _ => J("{\"success\":true}"),
        };
        // The reply is ready at once, so the task is already complete when it is returned.
        return Task.FromResult(resp);
    }
}
