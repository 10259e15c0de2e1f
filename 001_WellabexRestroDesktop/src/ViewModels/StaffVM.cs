using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wellabex.Restro.Core;

namespace Wellabex.Restro.Desktop.ViewModels;

/// Who takes orders and bills, with what they see. The owner keeps every screen;
/// staff get only their own station. The phone is the username: staff use theirs,
/// alongside the owner's number.
///
/// We ask for a mobile and a password, not an email, and that is deliberate.
/// Every login gets its own password.
internal sealed partial class StaffVM : ObservableObject {
    /// <summary>
    /// Any "staff" change reported through the hub reloads the list. The task is not awaited, and
    /// failures show up through Error inside Load.
    /// </summary>
    public StaffVM() =>
        Hub.I.Changed += k => { if (k == "staff") _ = Load(); };

    private StaffMember? editing;
    private string editingName = "";

    public string OwnerPhone => Hub.I.Me?.User.Phone ?? "";
    public string HowWords =>
        "Each person signs in on their own phone, or on this till, with your number (" + OwnerPhone
        + "), their own number and the password you set. Their job decides what they see.";

    public ObservableCollection<StaffRow> Rows { get; } = new();
    [ObservableProperty] private bool loading;
    [ObservableProperty] private string error = "";
    [ObservableProperty] private string summary = "";

    [RelayCommand]
    public async Task Load() {
        Loading = true;
        try {
            var people = await Hub.I.Api.Staff();
            // Remember the selected login's Id before the rows are rebuilt. The new rows wrap
            // fresh objects, so the highlight is matched by Id, not by reference.
            var was = editing?.Id;
            Rows.Clear();
            // Active logins come first, then everyone by name regardless of case. Switched-off
            // logins sink to the bottom but stay listed.
            foreach (var s in people.OrderBy(s => s.IsActive ? 0 : 1).ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase))
                Rows.Add(new StaffRow(s) { On = s.Id == was });
            var on = people.Count(s => s.IsActive);
            // For example, 5 logins with 2 switched off reads "5 logins  ·  2 switched off". A
            // single active login reads "1 login", with no tail.
            Summary = people.Count == 0
                ? "No logins yet"
                : $"{people.Count} {(people.Count == 1 ? "login" : "logins")}"
                    + (on < people.Count ? $"  ·  {people.Count - on} switched off" : "");
            Error = "";
            // HowWords is built from the owner's phone and has no notification of its own. It is
            // raised here so the text follows a change to the signed-in user.
            OnPropertyChanged(nameof(HowWords));
        } catch (ApiException ex) { Error = ex.Message; }
        finally { Loading = false; }
    }

    // -- which form ------------------------------------------------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Nothing), nameof(InForm), nameof(IsNew),
        nameof(FormTitle), nameof(PasswordLabel), nameof(PasswordHint))]
    private string mode = "";          // "", "new" or "edit"

    public bool Nothing => Mode == "";
    public bool InForm => Mode is "new" or "edit";
    public bool IsNew => Mode == "new";

    // -- the form --------------------------------------------------------

    [ObservableProperty] private string eName = "";
    [ObservableProperty] private string ePhone = "";
    [ObservableProperty] private string ePassword = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(JobLine), nameof(IsWaiter), nameof(DiscountShown))]
    private string job = "waiter"; // the Kind of their station
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(JobLine), nameof(BillsLine), nameof(DiscountShown))]
    private bool waiterBills = true;   // for a waiter: do they settle bills too?
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DiscountLine))]
    private string discount = "";      // per cent they can offer; "" is no limit
    [ObservableProperty] private bool active = true;

    [ObservableProperty] private string said = "";
    [ObservableProperty] private bool saving;

    /// What the screen they would sign into holds, taken straight from the
    /// registry.
    public string JobLine => IsWaiter && !WaiterBills
        ? "Tables, orders and KOTs. The cashier makes the bills."
        : Jobs.Of(Job)?.Line ?? "";
    public string BillsLine => WaiterBills ? "Settles the bill and takes the money" : "Only takes orders";
    public bool IsWaiter => Job == "waiter";
    public string FormTitle => IsNew ? "A new login" : editingName;
    public string PasswordLabel => IsNew ? "Password" : "New password";
    public string PasswordHint => IsNew ? "At least 4 characters" : "Leave blank to keep it";

    /// A kitchen screen has no orders to take and nothing to discount, so the
    /// limit is not asked there at all: it would be a question about a thing
    /// the screen cannot do. A waiter who only takes orders is no different, and
    /// only someone who settles a bill is asked about it.
    public bool DiscountShown => Job != "kitchen" && (Job != "waiter" || WaiterBills);
    /// Said back as words rather than left as the box alone: a discount ceiling
    /// is the sort of thing that is obvious to the person who typed it today
    /// and is not obvious when it turns up on somebody's till.
    public string DiscountLine =>
        int.TryParse(Discount.Trim(), out var n)
            ? n <= 0 ? "No discount at all from this login."
                     : $"Up to {Math.Min(n, 100)}% of the food on a bill. More is refused."
            : "No limit: any discount, as the owner.";

    // -- choosing a screen -------------------------------------------------

    [RelayCommand]
    public void New() {
        editing = null;
        editingName = EName = EPhone = EPassword = Discount = Said = "";
        // A new login starts as a waiter who settles bills, switched on, with no discount ceiling.
        Job = "waiter";
        WaiterBills = true;
        Active = true;
        Mode = "new";
        foreach (var r in Rows) r.On = false;
    }

    [RelayCommand]
    public void Pick(StaffRow r) {
        if (r == null) return;
        var s = r.Item;
        editing = s;
        editingName = EName = s.Name;
        EPhone = s.Phone;
        EPassword = "";
        // A role the registry does not know opens as a waiter, so one job is always chosen in the
        // form.
        Job = Jobs.Of(s.Role) != null ? s.Role : "waiter";
        // Only a waiter's billing is optional. Every other job counts as settling bills, which
        // keeps the discount box shown for them.
        WaiterBills = s.Role != "waiter" || s.Permissions.Contains("billing");
        Discount = s.DiscountMax?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
        Active = s.IsActive;
        Said = "";
        Mode = "edit";
        // Mode is already "edit" when stepping from one login to the next, so setting it again
        // raises nothing. FormTitle is raised here so the new name shows.
        OnPropertyChanged(nameof(FormTitle));
        // Exactly the picked row is marked, and every other row is cleared.
        foreach (var row in Rows) row.On = ReferenceEquals(row, r);
    }

    [RelayCommand]
    public void Close() {
        // The form's fields are left as they were. New and Pick always refill them before the form
        // shows again.
        Mode = "";
        editing = null;
        foreach (var r in Rows) r.On = false;
    }

    [RelayCommand]
    private void PickJob(string key) => Job = key;

    /// Step to the screen above or below the one being edited, without leaving
    /// the form.
    public void Step(int by) {
        if (Rows.Count == 0) return;
        // i is -1 when nothing is being edited or the edited login is no longer listed, and then
        // the first row is picked. With 3 rows, standing on the last and stepping +1 clamps to the
        // same row.
        var i = editing == null ? -1 : Rows.ToList().FindIndex(r => r.Item.Id == editing.Id);
        var next = Math.Clamp(i < 0 ? 0 : i + by, 0, Rows.Count - 1);
        Pick(Rows[next]);
    }

    // -- save and remove -------------------------------------------------

    [RelayCommand]
    public async Task Save() {
        // A second Save while the first is still in flight is ignored.
        if (Saving) return;
        Said = "";
        var name = EName.Trim();
        // Only digits are kept, so "98765 43210" or "98765-43210" both count as 10 digits.
        var phone = new string(EPhone.Where(char.IsDigit).ToArray());
        if (name.Length < 2) { Said = "Enter their name."; return; }
        if (phone.Length != 10) { Said = "Enter their 10-digit mobile number."; return; }
        if (IsNew && EPassword.Length < 4) { Said = "The password needs at least 4 characters."; return; }
        // When editing, a blank password keeps the old one. Only 1 to 3 characters is refused.
        if (!IsNew && EPassword.Length is > 0 and < 4) {
            Said = "A new password needs at least 4 characters, or leave it blank.";
            return;
        }
        // Blank means the ceiling itself is off; the owner below the ceiling and
        // a waiter with no discount at all are not the same thing.
        int? ceiling = null;
        if (Discount.Trim().Length > 0) {
            if (!int.TryParse(Discount.Trim(), out var n) || n < 0) {
                Said = "The discount is a whole number of per cent, or blank for no limit.";
                return;
            }
            // Anything above 100 is stored as 100, so "150" saves a ceiling of 100. 0 is kept as
            // "no discount at all".
            ceiling = Math.Min(n, 100);
        }
        Saving = true;
        try {
            await Hub.I.Api.SaveStaff(editing?.Id, name, phone, EPassword, Job, Active,
                Jobs.PermsOf(Job, WaiterBills),
                // A screen that takes no discounts records none, whatever the
                // box last held: the value is what the rights check compares
                // against, so stale text behind a hidden box must not lie there.
                DiscountShown ? ceiling : null);
            // This must run before Close(), which empties Mode and would turn IsNew false.
            ShellVM.I.Say(IsNew ? $"{name} can sign in now" : $"{name} saved");
            Close();
            await Load();
        } catch (ApiException ex) { Said = ex.Message; }
        finally { Saving = false; }
    }

    [RelayCommand]
    private async Task Remove() {
        if (editing == null) return;
        if (System.Windows.MessageBox.Show(
                $"Remove {editing.Name}'s login? They can no longer sign in. Bills they made stay as they are.",
                "Remove the login", System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;
        // Captured first: Close() clears `editing`.
        try {
            var name = editing.Name;
            await Hub.I.Api.DeleteStaff(editing.Id);
            Close();
            await Load();
            ShellVM.I.Say($"{name}'s login is removed");
        } catch (ApiException ex) { Said = ex.Message; }
    }
}
