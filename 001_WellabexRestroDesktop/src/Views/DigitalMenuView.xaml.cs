using System;
using System.Windows.Controls;
using System.Windows.Input;
using Wellabex.Restro.Desktop.ViewModels;

namespace Wellabex.Restro.Desktop.Views;

// The designs row, scrolled sideways by its arrow buttons, the wheel and Left / Right.
public partial class DigitalMenuView : UserControl
{
    public DigitalMenuView()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            Arrows();
            Dispatcher.InvokeAsync(() => { if (IsVisible && !IsKeyboardFocusWithin) Focus(); },
                System.Windows.Threading.DispatcherPriority.Input);
        };
        designRow.ScrollChanged += (_, _) => Arrows();

        // The wheel scrolls the row sideways.
        designRow.PreviewMouseWheel += (_, e) =>
        {
            // When everything fits, the wheel is not handled so it can scroll the surrounding
            // page.
            if (designRow.ScrollableWidth <= 0) return;
            e.Handled = true;
            // A wheel notch up gives a positive Delta such as 120, moving the row 120 units left.
            designRow.ScrollToHorizontalOffset(designRow.HorizontalOffset - e.Delta);
        };

        PreviewKeyDown += async (_, e) =>
        {
            if (DataContext is not DigitalMenuVM vm) return;
            if (e.Key == Key.F5) { e.Handled = true; await vm.Load(); return; }
            // Left / Right step the designs unless a text or combo box has focus.
            if (Keyboard.FocusedElement is TextBox or ComboBox or ComboBoxItem) return;
            if (e.Key is Key.Left or Key.Right && Keyboard.Modifiers == ModifierKeys.None)
            {
                e.Handled = true;
                vm.Step(e.Key == Key.Right ? 1 : -1);
                // Deferred to Loaded priority so the newly selected tile has a container before it
                // is brought into view.
                _ = Dispatcher.InvokeAsync(() => Bring(vm), System.Windows.Threading.DispatcherPriority.Loaded);
            }
        };
    }

    // Scrolls the selected design into view.
    private void Bring(DigitalMenuVM vm)
    {
        if (vm.Design is null || designRow.Content is not ItemsControl designs) return;
        if (designs.ItemContainerGenerator.ContainerFromItem(vm.Design) is System.Windows.FrameworkElement tile)
            tile.BringIntoView();
    }

    // The arrow buttons stop at either end of the row.
    private void Arrows()
    {
        // The half-unit margins absorb fractional offsets, so an arrow disables at an end even
        // when the offset is not exact.
        slideBack.IsEnabled = designRow.HorizontalOffset > 0.5;
        slideOn.IsEnabled = designRow.HorizontalOffset < designRow.ScrollableWidth - 0.5;
    }

    // One card, plus its gap, the pitch the arrow buttons step along.
    private double Card => designRow.Content is ItemsControl designs && designs.Items.Count > 0
        && designs.ItemContainerGenerator.ContainerFromIndex(0) is System.Windows.FrameworkElement card
            ? card.ActualWidth + 18 : 280;

    private void SlideBack(object sender, System.Windows.RoutedEventArgs e)
        => designRow.ScrollToHorizontalOffset(Math.Max(0, designRow.HorizontalOffset - Card));

    private void SlideOn(object sender, System.Windows.RoutedEventArgs e)
        => designRow.ScrollToHorizontalOffset(Math.Min(
            designRow.ScrollableWidth, designRow.HorizontalOffset + Card));
}
