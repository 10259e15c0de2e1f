/*
 * Shows the plan offers as clickable cards with a 1, 2 or 3-year term chooser, and returns the
 * chosen plan id and term, or null when the dialog closes without paying. Ask is the way in: it
 * refuses an empty offer list, shows the window modally and reads Choice afterwards. The fields at
 * and years hold the selection; clicks, the radio chips and the keyboard change them and then call
 * Paint, which restyles every card and recomputes the total and the note. Build must run before
 * Paint because Paint reads the cards list and the total and foot blocks that Build fills.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Wellabex.Restro.Core;

namespace Wellabex.Restro.Desktop.Views;

// Choosing a plan from the till. The checkout itself stays with Razorpay in RenewWindow.
internal sealed class PlanPickWindow:Window
{
 /// <summary>
 /// Set only by Pay, so it stays null when the window is closed by Esc, the Close link or the title
 /// bar, and Ask then reports no choice.
 /// </summary>
 public (string plan,int years)? Choice{get;private set;}
 readonly List<PlanOffer> offers;
 readonly SubState now;
 readonly List<Border> cards=new();
 readonly TextBlock total=new(){FontSize=15,FontWeight=FontWeights.SemiBold,Margin=new(0,10,0,0)};
 readonly TextBlock foot=new(){FontSize=12,TextWrapping=TextWrapping.Wrap,Margin=new(0,6,0,0)};
 readonly List<RadioButton> yearChips=new();
 /// <summary>
 /// at indexes offers and cards together, which Build keeps in the same order; years is 1 to 3 and
 /// starts at 1 to match the chip checked by default.
 /// </summary>
 int at,years=1;
 PlanPickWindow(SubState now,List<PlanOffer> offers)
 {
  this.now=now;this.offers=offers;
  Title="Wellabex Restro — choose your plan";Width=560;SizeToContent=SizeToContent.Height;
  ResizeMode=ResizeMode.NoResize;WindowStartupLocation=WindowStartupLocation.CenterOwner;
  Background=Brush("Cream");
  // Pre-select the paid desktop app; else the first plan.
  at=Math.Max(0,offers.FindIndex(o=>o.Platforms.Contains("desktop")&&(o.Kind=="upgrade"||!now.Active||o.Kind=="renew")));
  // FindIndex gives -1 when no offer matches, and Math.Max turns that into 0. Paint then
  // highlights that card and fills the total; the default 1-year chip is checked before its
  // handler is attached, so no Checked event would do it.
  Content=Build();Paint();
  PreviewKeyDown+=OnKey;
 }
 // Colours come from the app's resources.
 static Brush Brush(string key)=>(Brush)Application.Current.Resources[key];
 /// <summary>
 /// Where a plan works comes from its platform list: mobile and desktop together, desktop alone, or
 /// anything else, which is shown as phone-only.
 /// </summary>
 static string Apps(List<string> p)=>p.Contains("mobile")&&p.Contains("desktop")?"Phone, tablet and this Windows computer":p.Contains("desktop")?"This Windows computer (the till)":"The phone and tablet app only — not this computer";
 UIElement Build()
 {
  var stack=new StackPanel{Margin=new(26,22,26,22)};
  stack.Children.Add(new TextBlock{Text="Choose your plan",FontSize=20,FontWeight=FontWeights.SemiBold,Foreground=Brush("Ink")});
  // The lead line is chosen in order: no active plan, an active plan that does not cover this
  // computer, a trial, and otherwise the current plan's name and end date.
  string lead=!now.Active?"Every plan has every feature. GST is added on top.":
    !now.Covers?"Your plan opens the phone app only. Take Phone + Desktop to bill on this computer too — what is left of your plan comes on as extra days.":
    now.Trial?"Every plan has every feature. GST is added on top.":
    $"You are on {(string.IsNullOrWhiteSpace(now.Name)?"a plan":now.Name)} until {Fmt.Day(now.EndDate)}.";
  stack.Children.Add(new TextBlock{Text=lead,FontSize=13,TextWrapping=TextWrapping.Wrap,Foreground=Brush("Muted"),Margin=new(0,4,0,14)});
  for(int n=0;n<offers.Count;n++)
  {
   // i is a per-iteration copy so each card's handlers capture their own index, not the shared
   // loop variable, which would end at offers.Count.
   var o=offers[n];int i=n;
   // Upgrade and renew offers get their own badge, other offers with more than one platform are
   // tagged Best value, and an empty tag means no badge is added.
   string tag=o.Kind=="upgrade"?"Upgrade":o.Kind=="renew"?"Renew":(o.Platforms.Count>1?"Best value":"");
   var head=new StackPanel{Orientation=Orientation.Horizontal};
   head.Children.Add(new TextBlock{Text=string.IsNullOrWhiteSpace(o.Name)?"Phone":o.Name,FontSize=16,FontWeight=FontWeights.SemiBold,Foreground=Brush("Ink")});
   if(tag.Length>0)head.Children.Add(new Border{Background=Brush("GoldSoft"),CornerRadius=new(8),Padding=new(8,1,8,1),Margin=new(8,0,0,0),VerticalAlignment=VerticalAlignment.Center,
    Child=new TextBlock{Text=tag,FontSize=11,FontWeight=FontWeights.SemiBold,Foreground=Brush("Deep")}});
   var left=new StackPanel{Children={head,new TextBlock{Text=Apps(o.Platforms)+(o.Kind=="upgrade"&&o.ExtraDays>0?$" · +{o.ExtraDays} days from your plan":""),
    FontSize=12,Foreground=Brush("Muted"),TextWrapping=TextWrapping.Wrap}}};
   var right=new StackPanel{HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Center,Children=
    {new TextBlock{Text=Fmt.Short(o.Price),FontSize=18,FontWeight=FontWeights.Bold,Foreground=Brush("Primary"),HorizontalAlignment=HorizontalAlignment.Right},
     new TextBlock{Text=o.GstOnTop?"+ GST a year":"a year",FontSize=11,Foreground=Brush("Muted"),HorizontalAlignment=HorizontalAlignment.Right}}};
   var row=new DockPanel();DockPanel.SetDock(right,Dock.Right);row.Children.Add(right);row.Children.Add(left);
   // The whole card is the target: a click chooses it, a double-click pays.
   var card=new Border{CornerRadius=new(12),Padding=new(16,12,16,12),Margin=new(0,0,0,10),Cursor=Cursors.Hand,
    Child=row};
   // A single click selects on button-up; a double-click is caught on button-down through
   // ClickCount and also sets at, so Pay reads the clicked card.
   card.MouseLeftButtonUp+=(_,_)=>{at=i;Paint();};
   card.MouseLeftButtonDown+=(_,e)=>{if(e.ClickCount==2){at=i;Pay();}};
   cards.Add(card);stack.Children.Add(card);
  }
  var yw=new StackPanel{Orientation=Orientation.Horizontal,Margin=new(0,4,0,0)};
  foreach(int y in new[]{1,2,3})
  {
   var b=new RadioButton{Content=y==1?"1 year":$"{y} years",Style=(Style)Application.Current.Resources["RadioChip"],GroupName="years",IsChecked=y==1,
    Padding=new(14,6,14,6)};
   // yy is copied per chip so each handler sets its own term; the number keys reach this same
   // handler by setting IsChecked.
   int yy=y;b.Checked+=(_,_)=>{years=yy;Paint();};yearChips.Add(b);yw.Children.Add(b);
  }
  stack.Children.Add(yw);stack.Children.Add(total);stack.Children.Add(foot);
  var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Margin=new(0,16,0,0)};
  var cancel=new Button{Content="Close  Esc",Style=(Style)Application.Current.Resources["TextLink"],Margin=new(0,0,10,0)};
  cancel.Click+=(_,_)=>Close();
  // IsDefault lets Return click this button, which is why OnKey has no Return case.
  var pay=new Button{Content="Pay with Razorpay  ⏎",Style=(Style)Application.Current.Resources["VelvetButton"],Height=40,Padding=new(20,0,20,0),IsDefault=true};
  pay.Click+=(_,_)=>Pay();
  actions.Children.Add(cancel);actions.Children.Add(pay);stack.Children.Add(actions);
  return stack;
 }
 // The chosen card takes a tint and a primary edge; the total and the note follow the chosen plan and term.
 void Paint()
 {
  for(int i=0;i<cards.Count;i++)
  {
   bool on=i==at;
   cards[i].Background=on?Brush("Tint"):Brushes.White;
   cards[i].BorderBrush=on?Brush("Primary"):Brush("Line");
   cards[i].BorderThickness=new(on?2:1);
  }
  var o=offers[at];
  // Price and GST are per year and multiplied by the term; a price of 5000 with GST 900 over 2
  // years gives sub 10000 and gst 1800, a total of 11800.
  double sub=o.Price*years,gst=o.Gst*years;
  total.Text=o.GstOnTop?$"{Fmt.Rupees(sub)} + GST {Fmt.Rupees(gst)} = {Fmt.Rupees(sub+gst)}":"To pay "+Fmt.Rupees(sub);
  foot.Text="UPI, cards or net banking through Razorpay. "+(o.Kind=="upgrade"
    ?"It starts today, on the phone and here"+(o.ExtraDays>0?$"; what is left of your plan comes on as {o.ExtraDays} extra days.":".")
    :o.Kind=="renew"?"It starts when your plan ends, so no day is lost."
    :o.Platforms.Contains("desktop")?"This computer opens the moment it is paid.":"This plan is for the phone app — this computer stays closed.");
  // Phone-only plans get the red note because paying for them does not open this computer.
  foot.Foreground=o.Platforms.Contains("desktop")?Brush("Muted"):Brush("Red");
 }
 // Up and Down follow the list, 1/2/3 pick the term, Esc closes; Return pays through the default button.
 void OnKey(object sender,KeyEventArgs e)
 {
  switch(e.Key)
  {
   // Up and Down stop at the ends of the list rather than wrapping.
   case Key.Down:e.Handled=true;at=Math.Min(offers.Count-1,at+1);Paint();break;
   case Key.Up:e.Handled=true;at=Math.Max(0,at-1);Paint();break;
   case Key.D1:case Key.NumPad1:e.Handled=true;yearChips[0].IsChecked=true;break;
   case Key.D2:case Key.NumPad2:e.Handled=true;yearChips[1].IsChecked=true;break;
   case Key.D3:case Key.NumPad3:e.Handled=true;yearChips[2].IsChecked=true;break;
   case Key.Escape:e.Handled=true;Close();break;
  }
 }
 /// <summary>
 /// Only records the selection and closes; the payment itself happens in the caller.
 /// </summary>
 void Pay(){Choice=(offers[at].PlanId,years);Close();}
 public static (string plan,int years)? Ask(Window owner,SubState now,List<PlanOffer> offers)
 {
  // With no offers there is no card to index, so the dialog is never shown.
  if(offers.Count==0)return null;
  var w=new PlanPickWindow(now,offers){Owner=owner};w.ShowDialog();return w.Choice;
 }
}
