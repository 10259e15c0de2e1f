/*
 * Backs a waiting or error screen: it shows the given words, offers retry only when a retry action
 * was passed, and can sign out to the sign-in screen.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wellabex.Restro.Core;

namespace Wellabex.Restro.Desktop.ViewModels;

internal sealed partial class LoadingVM(string words, Func<Task>? retry = null) : ObservableObject
{
    public string Words { get; } = words;
    public bool CanRetry => retry is not null;

    [RelayCommand] private async Task Retry() { if (retry is not null) await retry(); }
    [RelayCommand] private async Task SignOut() { await Hub.I.SignOut(); ShellVM.I.Screen = new SignInVM(); }
}
