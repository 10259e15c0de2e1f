using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Wellabex.Restro.Desktop.ViewModels;

/// <summary>One row of the Settings sidebar: where it goes and the words it
/// answers to. A plain record, because nothing about a row ever changes.</summary>
internal sealed record SettingsPage(string Id, string Name, string Icon, string Words);

/// <summary>One tile of the wallpaper thumbnail grid. A class because each
/// tile's On flag has to change in place.</summary>
internal sealed partial class WallTile : ObservableObject
{
    private SettingsVM owner;

    public WallTile(string id, string name, System.Windows.Media.ImageSource thumb, SettingsVM owner)
    {
        // The tile holds its settings owner so Pick can hand the choice back to it.
        this.owner = owner;
        Id = id;
        Name = name;
        Thumb = thumb;
    }

    public string Id { get; }
    public string Name { get; }
    public System.Windows.Media.ImageSource Thumb { get; }

    [ObservableProperty] private bool on;

    /// <summary>
    /// Only the id is passed on. The tile never sets its own On flag, so which tile shows as picked
    /// is left to the owner.
    /// </summary>
    [RelayCommand]
    private void Pick() => owner.PickWall(Id);
}
