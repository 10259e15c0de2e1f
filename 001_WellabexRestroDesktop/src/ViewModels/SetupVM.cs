/*
 * Collects the first-run details of the outlet, prefilled from the signed-in user: its name, kind,
 * table count, phone, address and GST choice. Save checks the name and the table count, sends the
 * outlet, stores the Me that comes back and routes the shell with it. SignOut goes back to the
 * sign-in screen.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Wellabex.Restro.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Wellabex.Restro.Desktop.ViewModels;

/// <summary>First run — the business the app opens with. A name and a kind,
/// its tables, and the GST answer.</summary>
internal sealed partial class SetupVM : ObservableObject
{
    /// <summary>
    /// Sets the generated fields directly, so no change notifications run while the screen is
    /// built. The name and phone come from the signed-in user.
    /// </summary>
    public SetupVM(Me me)
    {
        Me = me;
        name = me.User.ShopName;
        type = "restaurant";
        tables = "8";
        phone = me.User.Phone;
        address = "";
        gstMode = "none";
        gstin = "";
        error = "";
    }

    public Me Me { get; }
    public IReadOnlyList<(string Key, string Label)> Types { get; } =
        [("restaurant", "Restaurant"), ("cafe", "Cafe"), ("dhaba", "Dhaba"),
         ("bar", "Bar"), ("cloud", "Cloud kitchen"), ("sweets", "Sweets"), ("bakery", "Bakery")];

    [ObservableProperty] string name = "";
    [ObservableProperty] string type = "restaurant";
    [ObservableProperty] string tables = "8";
    [ObservableProperty] string phone = "";
    [ObservableProperty] string address = "";
    [ObservableProperty] string gstMode = "none";
    [ObservableProperty] string gstin = "";
    [ObservableProperty] bool busy;
    [ObservableProperty] string error = "";

    [RelayCommand]
    private async Task Save()
    {
        if (string.IsNullOrWhiteSpace(Name)) { Error = "Enter the restaurant's name."; return; }
        // Tables must be a whole number from 0 to 200. Example: "8" passes, but "250" and "eight"
        // are refused.
        if (!int.TryParse(Tables, out var n) || n is < 0 or > 200)
        { Error = "Tables: a number from 0 to 200."; return; }

        Busy = true; Error = "";
        try
        {
            // The phone is reduced to its digits and the GSTIN is upper-cased. The GST rate sent
            // is always 5.
            var me = await Hub.I.Api.SaveOutlet(new Outlet
            {
                Name = Name.Trim(),
                Type = Type,
                TablesCount = n,
                Phone = SignInVM.Digits(Phone),
                Address = Address.Trim(),
                GstMode = GstMode,
                GstRate = 5,
                Gstin = Gstin.Trim().ToUpperInvariant(),
            });
            // The returned Me is stored before routing, so the next screen sees the new outlet.
            Hub.I.Keep(me);
            ShellVM.I.Route(me);
        }
        catch (ApiException e) { Error = e.Message; }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task SignOut()
    {
        await Hub.I.SignOut();
        ShellVM.I.Screen = new SignInVM();
    }
}
