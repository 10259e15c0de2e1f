using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Wellabex.Restro.Desktop.ViewModels;

namespace Wellabex.Restro.Desktop.Views;

/// <summary>The staff manage screen: a list, an edit form and their keyboard shortcuts.</summary>
public partial class StaffView : UserControl
{
    /// <summary>
    /// Hooks the screen's keyboard handling; the form's text boxes are found by walking the visual
    /// tree, not by name.
    /// </summary>
    public StaffView()
    {
        InitializeComponent();
        // Deferred to input priority so a child that took focus while loading keeps it; the screen
        // claims focus only when nothing inside it has.
        Loaded += (_, _) => Dispatcher.InvokeAsync(() => { if (IsVisible && !IsKeyboardFocusWithin) Focus(); }, System.Windows.Threading.DispatcherPriority.Input);
        PreviewKeyDown += async (_, e) =>
        {
            if (DataContext is not StaffVM v) return;
            var key = e.Key == Key.System ? e.SystemKey : e.Key;   // Alt+key arrives as SystemKey
            // Up and Down stay with the caret while a text or password box has focus.
            bool typing = Keyboard.FocusedElement is TextBox || Keyboard.FocusedElement is PasswordBox;   // password boxes are not text boxes
            if (key == Key.F5) { e.Handled = true; await v.Load(); }
            // Esc and Enter act only while the form is open.
            else if (key == Key.Insert) { e.Handled = true; v.New(); FocusFirstField(); }
            else if (key == Key.Escape && v.InForm) { e.Handled = true; v.Close(); Focus(); }
            else if (key == Key.Enter && v.InForm && Keyboard.FocusedElement is not Button && staffForm.IsKeyboardFocusWithin)
            {
                // A text box's binding is LostFocus: Enter from the form's last field would save the old value —
                // push the pending edit into the record before it saves.
                (Keyboard.FocusedElement as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                // Focus returns to the screen only when the save closed the form; a failed save
                // leaves the form open with focus where it was.
                e.Handled = true; await v.Save(); if (!v.InForm) Focus();
            }
            else if ((key is Key.Up or Key.Down) && !typing && !staffForm.IsKeyboardFocusWithin)
            { e.Handled = true; v.Step(key == Key.Down ? 1 : -1); }
        };
    }

    /// <summary>
    /// Runs at Loaded priority so the form opened by New has built its text boxes before the first
    /// one is searched for.
    /// </summary>
    private void FocusFirstField() => Dispatcher.InvokeAsync(() =>
    { var first = First(staffForm); if (first is not null) { first.Focus(); first.SelectAll(); } }, System.Windows.Threading.DispatcherPriority.Loaded);
    /// <summary>
    /// Depth-first, so the first visible text box in visual order wins; null when the form shows
    /// none.
    /// </summary>
    private static TextBox? First(DependencyObject root)
    { for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
      { var c = VisualTreeHelper.GetChild(root, i); if (c is TextBox t && t.IsVisible) return t; var r = First(c); if (r is not null) return r; } return null; }
}
