using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Wellabex.Restro.Desktop.ViewModels;

namespace Wellabex.Restro.Desktop;

public partial class MainWindow : Window
{
    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    public MainWindow()
    {
        InitializeComponent();
        StateChanged += (_, _) => Fit();
        // Also run once the handle exists, so a window that opens maximised is inset and the max
        // button gets its glyph.
        SourceInitialized += (_, _) => Fit();
        // While the update card is up: Escape means later, Enter means now, and no key reaches the till.
        // Handled at the window so the till's own key handling never sees it.
        PreviewKeyDown += UpdateKeys;
    }

    private void UpdateKeys(object sender, KeyEventArgs e)
    {
        if (DataContext is not ShellVM vm || !vm.UpdateShown) return;
        if (e.Key == Key.Escape) vm.UpdateLaterCommand.Execute(null);
        else if (e.Key == Key.Return) vm.UpdateNowCommand.Execute(null);
        // Every key is swallowed while the card is up, not just Escape and Enter.
        e.Handled = true;
    }

    // A borderless window maximised hangs past the screen edge by its resize frame; pull the root in by that much.
    private void Fit()
    {
        maxButton.Content = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
        maxButton.ToolTip = WindowState == WindowState.Maximized ? "Restore" : "Maximise";
        if (WindowState != WindowState.Maximized) { root.Margin = new Thickness(0); return; }
        var frame = GetSystemMetrics(32) + GetSystemMetrics(92);   // resize frame + padded border
        // Falls back to GetDpi when there is no presentation source yet.
        var dpi = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice.M11 ?? VisualTreeHelper.GetDpi(this).DpiScaleX;
        // The metrics are device pixels; divide by the scale to get WPF units. For example, 8 px
        // at scale 1.5 gives an inset of about 5.3. A zero scale is treated as 1.
        var inset = frame / (dpi <= 0 ? 1 : dpi);
        root.Margin = new Thickness(inset);
    }

    private void Minimise(object sender, RoutedEventArgs e) => SystemCommands.MinimizeWindow(this);
    private void Maximise(object sender, RoutedEventArgs e) =>
        (WindowState == WindowState.Maximized ? (System.Action<Window>)SystemCommands.RestoreWindow : SystemCommands.MaximizeWindow)(this);
    private void CloseApp(object sender, RoutedEventArgs e) => SystemCommands.CloseWindow(this);
}
