using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wellabex.Restro.Core;
using Wellabex.Restro.Desktop.Views;

namespace Wellabex.Restro.Desktop.ViewModels;

// One style card in the digital menu's QR design picker: its preview picture and whether it is the chosen one.
internal sealed partial class DesignCard(QrDesigns.Style style,DigitalMenuVM owner):ObservableObject
{
 DigitalMenuVM menu=owner;
 public QrDesigns.Style Style{get;}=style;
 public string Name=>Style.Label;
 [ObservableProperty]ImageSource? picture;
 [ObservableProperty]bool on;
 /// <summary>
 /// Setting the owner's Design to this card is what marks it chosen. The On flag itself is left to
 /// the owner.
 /// </summary>
 [RelayCommand]void Pick()=>menu.Design=this;
}
