/*
 * Buys a plan for the till: Run fetches the plan and its offers, lets the user pick one, asks the
 * server for a payment order, then shows this window modally and returns Paid. Once the window is
 * loaded, Open starts WebView2 with its own data folder, writes a generated checkout page into a
 * local folder and serves it through a virtual host name. The page posts JSON messages back;
 * Answer reads them, and Verify asks the server whether the order is paid, setting Paid and
 * closing the window on success.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Wellabex.Restro.Core;
using Wellabex.Restro.Desktop.ViewModels;
using Microsoft.Web.WebView2.Core;

namespace Wellabex.Restro.Desktop.Views;

// The till pays its own plan on its own window: an order from the server, Razorpay Checkout in WebView2,
// then the server verifies it. The key and order id are per-payment, so the page is written out
// per use and the WebView navigates to the 'pay.wellabex.local' mapping of that folder.
internal sealed class RenewWindow:Window
{
 /// <summary>
 /// page is the local folder that the checkout HTML is written to and served from.
 /// </summary>
 readonly PlanOrder order;readonly Me me;readonly string page;
 public bool Paid{get;private set;}
 readonly Microsoft.Web.WebView2.Wpf.WebView2 web=new();
 readonly TextBlock status=new(){Margin=new(16,10,16,10),FontSize=13,TextWrapping=TextWrapping.Wrap};
 RenewWindow(PlanOrder order,Me me)
 {
  this.order=order;this.me=me;
  Title="Wellabex Restro plan — pay";Width=560;Height=720;WindowStartupLocation=WindowStartupLocation.CenterOwner;
  Background=(System.Windows.Media.Brush)Application.Current.Resources["Cream"];
  // The message sits in its own row above the Razorpay page, which fills the rest.
  var layout=new Grid();
  layout.RowDefinitions.Add(new(){Height=GridLength.Auto});
  // The second row keeps the default star height, so the WebView fills whatever the status row
  // leaves.
  layout.RowDefinitions.Add(new());
  status.Text=$"{order.Label} · ₹{order.Payable:0.##} — Razorpay opens here. The plan starts the moment the payment is confirmed.";
  layout.Children.Add(status);
  Grid.SetRow(web,1);
  layout.Children.Add(web);
  Content=layout;
  page=Paths.Of("renew");
  Loaded+=async(_,_)=>await Open();
 }
 // The plan and its offers are fetched fresh, a plan is picked, then an order is made for it.
 public static async Task<bool> Run(Window owner)
 {
  var me=Hub.I.Me;if(me==null)return false;
  PlanAnswer plan;
  try{plan=await Hub.I.Api.Plan();}catch(ApiException e){ShellVM.I.Say(e.Message);return false;}
  // When the server sends no offer list, its single Offer is wrapped so the picker still gets one
  // card.
  List<PlanOffer> offers=plan.Offers.Count>0?plan.Offers:new(1){plan.Offer};
  var choice=PlanPickWindow.Ask(owner,plan.Plan,offers);
  if(choice is null)return false;
  PlanOrder o;
  try{o=await Hub.I.Api.PlanOrder(choice.Value.years,null,choice.Value.plan);}
  catch(ApiException e){ShellVM.I.Say(e.Message);return false;}
  // Without an order id and a key the checkout page cannot be built, so the window is not opened.
  if(string.IsNullOrEmpty(o.OrderId)||string.IsNullOrEmpty(o.Key)){ShellVM.I.Say("The payment could not be started. Try again in a moment.");return false;}
  var w=new RenewWindow(o,me){Owner=owner};
  w.ShowDialog();
  return w.Paid;
 }
 async Task Open()
 {
  try
  {
   // The WebView profile lives in its own folder from Paths; any failure here leaves only the
   // status message and no page.
   var env=await CoreWebView2Environment.CreateAsync(null,Paths.Of("webview"));
   await web.EnsureCoreWebView2Async(env);
  }
  catch(Exception e)
  {
   Log.Write("webview",e);
   status.Text="This PC cannot open the payment page (Microsoft Edge WebView2 is missing). "+
    "Renew from the PellaNor phone app, or install WebView2 from microsoft.com.";
   return;
  }
  Directory.CreateDirectory(page);
  File.WriteAllText(Path.Combine(page,"pay.html"),Html());
  web.CoreWebView2.SetVirtualHostNameToFolderMapping("pay.wellabex.local",page,
   CoreWebView2HostResourceAccessKind.Deny);
  web.CoreWebView2.WebMessageReceived+=async(_,e)=>await Answer(e.TryGetWebMessageAsString());
  // Links the page would open in a new window are handed to Win32.Open instead of creating a
  // second WebView window.
  web.CoreWebView2.NewWindowRequested+=(_,e)=>{e.Handled=true;Win32.Open(e.Uri);};
  web.CoreWebView2.Navigate("https://pay.wellabex.local/pay.html");
 }
 string Html()
 {
  // Values go into the script as JSON string literals so quotes or backslashes in them cannot
  // break the script.
  string J(string s)=>JsonSerializer.Serialize(s);
  // The prefilled name is the outlet's when it has one, else the user's.
  string name=string.IsNullOrWhiteSpace(me.Outlet?.Name)?me.User.Name:me.Outlet!.Name;
  return $@"<!doctype html><html><head><meta charset=""utf-8""><title>Wellabex Restro plan</title>
<script src=""https://checkout.razorpay.com/v1/checkout.js""></script></head>
<body style=""background:#FBF6F2;font-family:'Segoe UI',sans-serif;color:#1F1418;text-align:center;padding-top:40px"">
<div id=""s"">Opening Razorpay…</div>
<script>
function say(o){{ window.chrome.webview.postMessage(JSON.stringify(o)); }}
var rzp = new Razorpay({{
  key: {J(order.Key)}, amount: {order.Amount}, currency: {J(order.Currency)}, order_id: {J(order.OrderId)},
  name: ""Wellabex"", description: {J(order.Label)},
  prefill: {{ contact: {J(me.User.Phone)}, name: {J(name)} }},
  theme: {{ color: ""#7B1E3A"" }},
  handler: function (r) {{ say({{ ok: true, paymentId: r.razorpay_payment_id, orderId: r.razorpay_order_id, signature: r.razorpay_signature }}); }},
  modal: {{ ondismiss: function () {{ say({{ ok: false, closed: true }}); }} }}
}});
rzp.on('payment.failed', function (e) {{ say({{ ok: false, error: (e.error && e.error.description) || 'The payment failed' }}); }});
rzp.open();
document.getElementById('s').textContent = 'Pay in the Razorpay window.';
</script></body></html>";
 }
 async Task Answer(string json)
 {
  try
  {
   // A null message parses as an empty object, which has no ok field and so takes the not-paid
   // branch.
   using var doc=JsonDocument.Parse(json??"{}");var r=doc.RootElement;
   if(!r.TryGetProperty("ok",out var ok)||!ok.GetBoolean())
   {
    // A reported failure keeps the window open for another try; a plain dismiss still asks the
    // server, in case a payment went through before the checkout closed.
    if(r.TryGetProperty("error",out var err)){status.Text=err.GetString()+" — try again, or close this window.";return;}
    status.Text="Payment window closed — checking with the server…";
    await Verify(null,null);
    return;
   }
   status.Text="Paid — confirming with the server…";
   // Success carries Razorpay's payment id and signature for the server to check against the
   // order.
   await Verify(r.GetProperty("paymentId").GetString()!,r.GetProperty("signature").GetString()!);
  }
  catch(Exception e)
  {
   Log.Write("renew answer",e);
   status.Text="Something went wrong. If money was taken, the plan starts by itself within minutes — "+
    "or tap “I have renewed — check again”.";
  }
 }
 async Task Verify(string? paymentId,string? signature)
 {
  try
  {
   var paid=await Hub.I.Api.PlanVerify(order.OrderId,paymentId,signature);
   // Paid is set only when the server reports success with an active plan; the short delay leaves
   // the confirmation readable before the window closes.
   if(paid.Success&&paid.Plan.Active)
   {
    Paid=true;
    status.Text="Paid · "+(string.IsNullOrWhiteSpace(paid.Plan.Name)?"the plan":paid.Plan.Name)+
     " runs till "+Fmt.Day(paid.Plan.EndDate)+(paid.ExtraDays>0?$" ({paid.ExtraDays} days carried over).":".");
    await Task.Delay(900);Close();
   }
   else if(paymentId==null)Close();
  }
  catch(ApiException e)
  {
   // With no payment id this was a dismiss, so an error closes the window as unpaid; with a
   // payment id the server's message stays on screen.
   status.Text=paymentId==null?"Closed without paying.":e.Message;
   if(paymentId==null)Close();
  }
 }
}
