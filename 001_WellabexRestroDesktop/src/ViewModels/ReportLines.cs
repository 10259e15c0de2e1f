using CommunityToolkit.Mvvm.ComponentModel;

namespace Wellabex.Restro.Desktop.ViewModels;

// One row of the item-wise sales report. Pre-formatted strings keep the templates simple.
internal sealed record ItemLine(string Kind, string Name, string Sub, string Qty, string Amount, string Share, string Veg = "");

// One change-history line. All fields are pre-formatted for display.
internal sealed record AuditLine(string When, string Who, string What, string Amount, string Kind, string Tone);

// Filter chip on the audit list; the label carries the count when it is positive.
internal sealed partial class AuditChip : ObservableObject
{
    /// <summary>
    /// Key and Name are fixed at construction; only Count and On change.
    /// </summary>
    public AuditChip(string key, string name) { Key = key; Name = name; }
    public string Key { get; }
    public string Name { get; }
    /// <summary>
    /// A zero or negative count shows the bare name, so empty filters carry no badge.
    /// </summary>
    public string Label => Count > 0 ? $"{Name} · {Count}" : Name;
    [ObservableProperty] private int count;
    [ObservableProperty] private bool on;
    /// <summary>
    /// Label is computed from Count, so the generated Count setter doesn't notify it; without this
    /// the chip text would keep the old count.
    /// </summary>
    partial void OnCountChanged(int value) => OnPropertyChanged(nameof(Label));
}
