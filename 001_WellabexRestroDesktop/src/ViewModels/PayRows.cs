namespace Wellabex.Restro.Desktop.ViewModels;

using Wellabex.Restro.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

/// <summary>A name and its value, shown as one row.</summary>
internal sealed record SumRow(string Name, string Value);

/// <summary>An offer, as the button on the till that applies it.</summary>
internal sealed partial class OfferChip(Offer o, PayVM owner) : ObservableObject
{
    private readonly PayVM owner = owner;

    public Offer Offer { get; } = o;

    /// <summary>Name · value.</summary>
    public string Text => Offer.Kind == "pct"
        ? $"{Offer.Name} · {Fmt.Pct(Offer.Value)}%"
        : $"{Offer.Name} · {Fmt.Short(Offer.Value)}";

    [RelayCommand]
    private void Use() => owner.UseOffer(Offer);
}
