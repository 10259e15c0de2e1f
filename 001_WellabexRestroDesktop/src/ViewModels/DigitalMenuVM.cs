using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wellabex.Restro.Core;

namespace Wellabex.Restro.Desktop.ViewModels;

// The menu's QR codes: the designs and sizes, saving and printing them, the menu's own
// address, guest ordering and the custom domain.
internal sealed partial class DigitalMenuVM : ObservableObject
{
    public IReadOnlyList<QrDesigns.Size> Sizes => QrDesigns.Sizes;
    public ObservableCollection<DesignCard> Designs {get;} = [];
    public ObservableCollection<CodeFor> Codes {get;} = [];

    [ObservableProperty] DesignCard design = null!;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SizeWords))] string sizeKey = "stand";
    [ObservableProperty] CodeFor codeFor = null!;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(PrintAllWords), nameof(HasInfo))]
    QrInfo? info;
    [ObservableProperty] bool loading;
    [ObservableProperty] string error = "";

    [ObservableProperty] string busy = "";
    [ObservableProperty] string menuUrl = "";
    [ObservableProperty] string alsoUrl = "";

    [ObservableProperty] bool guestOrders = true;

    // The custom menu address. Editing it here, while looking at the codes it changes.
    [ObservableProperty] string slug = "";
    [ObservableProperty] string slugSaid = "";
    [ObservableProperty] bool editingSlug;
    bool quiet;

    // The custom domain, and where it stands.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(AskDomain), nameof(ShowDomain),
        nameof(DomainWord), nameof(DomainTone), nameof(DomainLiveWords), nameof(CanCheck),
        nameof(CheckWords), nameof(LinkHead), nameof(HasRecord))]
    DomainState domain = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(AskDomain)), NotifyPropertyChangedFor(nameof(ShowDomain))]
    bool changingDomain;
    [ObservableProperty] string domainText = "";
    [ObservableProperty] string domainSaid = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCheck))] bool domainBusy;

    // While the host is making the certificate, the domain is asked after every six seconds.
    private readonly System.Windows.Threading.DispatcherTimer issuing = new()
        {Interval = TimeSpan.FromSeconds(6)};

    // The wordmark on the codes — the outlet's logo as it was kept, drawn as a picture.
    private BitmapSource? logo;

    public DigitalMenuVM()
    {
        foreach (var d in QrDesigns.Styles) Designs.Add(new DesignCard(d, this));
        Design = Designs[0];
        Designs[0].On = true;

        // Asks again every few seconds while the certificate is being made, and stops
        // as soon as it no longer is.
        issuing.Tick += async (_, _) =>
        {
            if (Domain.Status != "issuing")
            {
                issuing.Stop();
                return;
            }
            // A failed check is swallowed and the next tick tries again; the timer only stops when
            // the status stops being "issuing".
            try {Took(await Hub.I.Api.CheckDomain());}
            catch (ApiException) {}
        };
    }

    public bool IsOwner => Hub.I.Me?.IsOwner ?? false;
    public bool HasInfo => Info is not null;

    public string PrintAllWords => $"Print all · menu + {Info?.Tables.Count ?? 0} tables";

    public string LinkHead => Domain.Live ? "Your menu is live on your domain" : "Your menu is live";
    public bool AskDomain => Domain.Name.Length == 0 || ChangingDomain;
    public bool ShowDomain => Domain.Name.Length > 0 && !ChangingDomain;
    public bool HasRecord => Domain.Record is not null && !Domain.Live;

    public string DomainWord => Domain.Status switch
    {
        "live" => "Live",
        "issuing" => "Making the secure certificate",
        "failed" => "Could not finish",
        _ => "Waiting for the DNS record",
    };

    public string DomainTone => Domain.Status switch
    {
        "live" => "green",
        "failed" => "red",
        _ => "amber",
    };

    public string DomainLiveWords => Domain.Live
        ? "Guests open " + Domain.Url + ". Print the QR codes again so they carry it." : "";

    /// <summary>
    /// Checking is offered only when the domain is not live, not being issued, and no request is
    /// running.
    /// </summary>
    public bool CanCheck => !Domain.Live && Domain.Status != "issuing" && !DomainBusy;
    public string CheckWords => Domain.Status == "failed" ? "Try again" : "Check now";

    public async Task Load()
    {
        // The loading state shows only on the first read. Later reloads keep the codes already on
        // screen while the new answer comes in.
        Loading = Info is null;
        Error = "";
        try
        {
            var q = await Hub.I.Api.Qr();
            Fill(q);

            // The login kept in Hub.Me may still carry an older slug; when the address moved,
            // it is read again once so the rest of the app shows the new one.
            if (q.Slug != (Hub.I.Me?.Outlet?.Slug ?? ""))
            {
                try
                {
                    if (ShellVM.I.Main is {} main)
                    {
                        var me = await Hub.I.LoadMe();
                        main.Refresh(me);
                    }
                }
                catch (ApiException) {}
            }
        }
        catch (ApiException e) {Error = e.Message;}
        finally {Loading = false;}
    }

    // Takes what the host answered: the addresses, the slug, the domain and the list of codes.
    private void Fill(QrInfo q)
    {
        Info = q;
        logo = QrDesigns.Logo(Hub.I.LogoBytes);
        MenuUrl = q.MenuUrl;
        // The second address is shown only once the domain is live, so codes printed earlier with
        // the default address are still explained.
        AlsoUrl = q.Domain.Live && q.WellabexUrl.Length > 0
            ? "Also " + Bare(q.WellabexUrl) + ", for codes printed before" : "";
        Slug = q.Slug;
        Domain = q.Domain;

        // GuestOrders is set with quiet raised so that loading the saved value does not fire
        // OnGuestOrdersChanged and send it straight back to the host as a change.
        quiet = true;
        GuestOrders = Hub.I.Me?.Outlet?.GuestOrders ?? true;
        quiet = false;

        // The codes list is rebuilt; the "for" a card is printed for is kept if it still exists.
        var keep = CodeFor?.Id ?? "menu";
        Codes.Clear();
        Codes.Add(new("menu", "Menu", q.MenuUrl));
        foreach (var t in q.Tables) Codes.Add(new(t.Id, t.Label, t.Url));
        // Codes always holds at least the menu entry, so Codes[0] exists even when the outlet has no
        // tables or the kept table was removed.
        var pick = Codes.FirstOrDefault(f => f.Id == keep) ?? Codes[0];
        // When the kept code is already the selected one, setting CodeFor again would not raise a
        // change, so the cards are redrawn here by hand; this also picks up a new logo, name or
        // address.
        if (CodeFor == pick) Redraw();
        else CodeFor = pick;
    }

    private static string Bare(string url) =>
        url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? url[8..] : url;

    private QrDesigns.Info? Banner => Info is null || CodeFor is null ? null
        : new(Info.Name, CodeFor.Label, CodeFor.Url, logo);

    // Draws every card again for the chosen code and size. A design that fails is logged
    // and keeps the picture it had.
    private void Redraw()
    {
        var card = Banner;
        if (card is null) return;
        foreach (var d in Designs)
        {
            // Preview cards are drawn 300 wide whatever the size. Only saving and printing use the
            // size's own width.
            try {d.Picture = QrDesigns.Picture(d.Style.Key, Size, card, 300);}
            catch (Exception e) {Log.Write("qr design " + d.Style.Key, e);}
        }
    }

    /// <summary>
    /// First throws if SizeKey matches no entry in QrDesigns.Sizes. Its starting value, "stand", is
    /// expected to be one of them.
    /// </summary>
    public QrDesigns.Size Size => QrDesigns.Sizes.First(s => s.Key == SizeKey);
    public string SizeWords => Size.Words;

    [RelayCommand]
    private void PickSize(string key) => SizeKey = key;

    // List navigation keys: step the selection by one card, clamped to the ends.
    public void Step(int by)
    {
        int i = Design is null ? 0 : Designs.IndexOf(Design);
        // The index is clamped to both ends: stepping past the last or first card stays on it.
        // IndexOf gives -1 for a card not in the list, and -1 + 1 lands on the first card.
        Design = Designs[Math.Clamp(i + by, 0, Designs.Count - 1)];
    }

    // The card on screen, as one picture. PNG, at the size's own resolution.
    [RelayCommand]
    private void SavePicture()
    {
        if (Banner is null || Design is null) return;
        var dlg = new SaveFileDialog
        {
            Title = "Save the QR design", Filter = "Picture (PNG)|*.png",
            FileName = $"QR {Design.Name} {Size.Key} {Banner.Label}.png",
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // The saved picture is drawn at Size.W, the size's full resolution, not at the
            // 300-wide preview.
            var img = QrDesigns.Picture(Design.Style.Key, Size, Banner, Size.W);
            QrDesigns.SavePng(img, dlg.FileName);
            ShellVM.I.Say("Saved: " + System.IO.Path.GetFileName(dlg.FileName));
        }
        catch (Exception e) {ShellVM.I.Say("The picture was not saved: " + e.Message);}
    }

    // ── Printing ────────────────────────────────────────────────────

    // The system printer dialog — every printer this PC knows, the paper it offers, where
    // it can print to. null if it was cancelled.
    private static PrintDialog? Printer()
    {
        var dlg = new PrintDialog {UserPageRangeEnabled = false};
        return dlg.ShowDialog() == true ? dlg : null;
    }

    // This code, in this design and size.
    [RelayCommand]
    private void PrintThis()
    {
        if (Banner is null || Design is null) return;
        // The banner and design key are copied before printing, because the print callback runs
        // after the dialog and the selection could change in between.
        var card = Banner;
        string design = Design.Style.Key;
        Print("QR " + Design.Name + " — " + card.Label, p => QrDesigns.Banners(design, Size, [card], p));
    }

    // Every code of this outlet — the menu's and each table's — in its own page, one design
    // and one size for them all.
    [RelayCommand]
    private void PrintAll()
    {
        if (Info is null || Design is null) return;
        var q = Info;
        string design = Design.Style.Key;
        // Every code, the menu's included, uses the same logo and outlet name. The count in the
        // title covers tables only; the page count is reported after printing.
        var all = Codes.Select(f => new QrDesigns.Info(q.Name, f.Label, f.Url, logo)).ToList();
        Print("QR " + Design.Name + " — menu and " + q.Tables.Count + " tables",
              p => QrDesigns.Banners(design, Size, all, p));
    }

    // The sheet of table codes.
    [RelayCommand]
    private void PrintSheet()
    {
        if (Info is null) return;
        var q = Info;
        Print("Table QR codes", p => QrDesigns.Sheet(q.Name, q.MenuUrl, q.Tables, logo, p));
    }

    private void Print(string title, Func<System.Windows.Size, System.Windows.Documents.FixedDocument> make)
    {
        var dlg = Printer();
        if (dlg is null) return;
        try
        {
            // Pages are laid out for the printable area of the printer and paper chosen in the
            // dialog, not for a fixed page size.
            var doc = make(new(dlg.PrintableAreaWidth, dlg.PrintableAreaHeight));
            dlg.PrintDocument(doc.DocumentPaginator, "Wellabex · " + title);
            ShellVM.I.Say(doc.Pages.Count == 1 ? title + ": sent to the printer"
                : title + ": " + doc.Pages.Count + " pages sent to the printer");
        }
        catch (Exception e) {ShellVM.I.Say("Not printed: " + e.Message);}
    }

    // The address, for the clipboard. The card passes its own; a code's row copies that one.
    [RelayCommand]
    private void Copy(string? text)
    {
        // A blank or missing argument falls back to the menu's address; nothing is copied when
        // that is empty too.
        string t = string.IsNullOrWhiteSpace(text) ? MenuUrl : text;
        if (t.Length == 0) return;
        try {System.Windows.Clipboard.SetText(t); ShellVM.I.Say("Copied " + Bare(t));}
        catch {}
    }

    [RelayCommand]
    private void OpenLink()
    {
        if (MenuUrl.Length == 0) return;
        try {System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(MenuUrl) {UseShellExecute = true});}
        catch {}
    }

    partial void OnDesignChanged(DesignCard oldValue, DesignCard newValue)
    {
        if (oldValue is not null) oldValue.On = false;
        if (newValue is not null) newValue.On = true;
    }

    partial void OnSizeKeyChanged(string value) => Redraw();
    partial void OnCodeForChanged(CodeFor value) => Redraw();

    partial void OnGuestOrdersChanged(bool value)
    {
        if (quiet) return;
        _ = SaveGuestOrders(value);
    }

    partial void OnDomainChanged(DomainState value)
    {
        // The timer starts only when it is not already running, so a second "issuing" answer
        // during polling does not restart the six-second wait. The tick stops it again once the
        // status has moved on.
        if (value.Status == "issuing" && !issuing.IsEnabled) issuing.Start();
    }

    private async Task SaveGuestOrders(bool on)
    {
        if (!IsOwner)
        {
            // A user who is not the owner cannot change the setting; the switch is flipped back
            // with quiet raised, so undoing it does not start another save.
            quiet = true; GuestOrders = !on; quiet = false; return;
        }
        try
        {
            var me = await Hub.I.Api.SaveGuestOrders(on);
            Hub.I.Keep(me);
            ShellVM.I.Main?.Refresh(me);
            ShellVM.I.Say(on ? "Guests can order from the menu" : "The menu only shows the dishes now");
        }
        catch (ApiException e)
        {
            ShellVM.I.Say(e.Message);
            // On a refused save the switch goes back to what the host still holds, again without
            // setting off another save.
            quiet = true; GuestOrders = !on; quiet = false;
        }
    }

    // Turns editing the custom address on and discards anything unsaved when turned off.
    [RelayCommand]
    private void EditSlug()
    {
        EditingSlug = !EditingSlug;
        SlugSaid = "";
        // Leaving edit mode puts back the saved slug from Info. Before anything has loaded, the
        // text is left as it is.
        if (!EditingSlug) Slug = Info?.Slug ?? Slug;
    }

    // Saves the address, then re-reads — the codes' URLs move with it.
    [RelayCommand]
    private async Task SaveSlug()
    {
        string slug = Slug.Trim().ToLowerInvariant();
        // An unchanged address is not sent; editing simply closes.
        if (slug == Info?.Slug) {EditingSlug = false; return;}
        // Only the length floor is checked here. The host's own message, shown through SlugSaid,
        // covers the other rules and the upper limit.
        if (slug.Length < 3) {SlugSaid = "Use 3 to 40 small letters, digits or hyphens."; return;}
        try
        {
            var q = await Hub.I.Api.SetSlug(slug);
            Fill(q);
            EditingSlug = false;
            SlugSaid = "";
            // The slug is on the heading's address line and in Hub.Me too; one read redraws both.
            try
            {
                if (ShellVM.I.Main is {} main)
                {
                    var me = await Hub.I.LoadMe();
                    main.Refresh(me);
                }
            }
            catch (ApiException) {}
            ShellVM.I.Say("The menu is now at wellabex.in/m/" + q.Slug);
        }
        catch (ApiException e) {SlugSaid = e.Message;}
    }

    // ── The custom domain ──────────────────────────────────────────

    // Takes the host's answer: the domain's state, the login when it came with it, and the
    // codes again once the domain has just gone live.
    private void Took(DomainAnswer a)
    {
        Domain = a.Domain;
        if (a.Me is {} me) {Hub.I.Keep(me); ShellVM.I.Main?.Refresh(me);}
        // The codes are read again only on the change from not live to live. Domain is set first,
        // but Info still holds the previous answer, so this comparison sees the change exactly
        // once.
        if (a.Domain.Live && Info?.Domain.Live != true) _ = Load(); // the addresses in the code reworded
    }

    [RelayCommand]
    private async Task SaveDomain()
    {
        string d = DomainText.Trim().ToLowerInvariant();
        // The dot test runs before the busy check, so the hint also shows while a request is still
        // running.
        if (!d.Contains('.')) {DomainSaid = "A domain has a dot in it: menu.yourhotel.com"; return;}
        // This guard keeps a second click from sending another request before the first has
        // answered.
        if (DomainBusy) return;
        DomainBusy = true; DomainSaid = "";
        // The change form closes only after the host accepts the domain; on an error it stays open
        // with the message.
        try {Took(await Hub.I.Api.SetDomain(d)); ChangingDomain = false;}
        catch (ApiException e) {DomainSaid = e.Message;}
        finally {DomainBusy = false;}
    }

    // Asks the host to look at the DNS record now.
    [RelayCommand]
    private async Task CheckDomain()
    {
        if (DomainBusy) return;
        DomainBusy = true; DomainSaid = "";
        try
        {
            var a = await Hub.I.Api.CheckDomain();
            Took(a);
            // "dns" means the record has not been seen yet. A "failed" status is shown through
            // DomainWord and CheckWords instead.
            if (a.Domain.Status == "dns")
                DomainSaid = "Not yet. DNS changes can take up to an hour.";
        }
        catch (ApiException e) {DomainSaid = e.Message;}
        finally {DomainBusy = false;}
    }

    [RelayCommand]
    private void ChangeDomain()
    {
        DomainText = Domain.Name;
        ChangingDomain = true;
        DomainSaid = "";
    }

    [RelayCommand]
    private void KeepDomain()
    {
        ChangingDomain = false;
        DomainSaid = "";
    }

    [RelayCommand]
    private async Task DropDomain()
    {
        var ask = System.Windows.MessageBox.Show(
            $"Remove {Domain.Name}?\n\n" +
            $"The menu goes back to wellabex.in/m/… only. QR codes printed with " +
            $"{Domain.Name} stop working.", "Remove the domain",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);
        if (ask != System.Windows.MessageBoxResult.Yes) return;
        // The confirmation runs before DomainBusy is raised, so cancelling leaves the buttons
        // untouched.
        DomainBusy = true;
        try
        {
            var a = await Hub.I.Api.DropDomain();
            Took(a);
            DomainText = "";
            ShellVM.I.Say("Removed. The menu is at wellabex.in/m/… only.");
            // Took has already reloaded when the answer is live, but after a removal the domain is
            // not live, so this reload is what moves the codes back to the default address.
            await Load(); // the codes' addresses, printed and on screen, move with it
        }
        catch (ApiException e) {DomainSaid = e.Message;}
        finally {DomainBusy = false;}
    }
}
