using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wellabex.Restro.Core;

namespace Wellabex.Restro.Desktop.ViewModels;

/// <summary>One order from the menu. Stays until it is opened or put off.</summary>
internal sealed partial class GuestAlertVM(PulseOrder o) : ObservableObject
{
    public PulseOrder Order { get; } = o;
    public string Where => Order.Where;
    public string Dishes => Order.Dishes;
    public string Food => Fmt.Short(Order.Food);

    /// <summary>
    /// Removed first, so the card goes even when no till is open to take the order.
    /// </summary>
    [RelayCommand] private void Open() { ShellVM.I.Alerts.Remove(this); ShellVM.I.Main?.OpenOrder(Order.Id); }
    [RelayCommand] private void Later() => ShellVM.I.Alerts.Remove(this);
}
