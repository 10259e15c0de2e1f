using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Wellabex.Restro.Desktop.Views;

/// <summary>
/// A fixed-size icon drawn from a packaged PNG (Assets/icons/ic8_{kind}.png) used as an
/// opacity mask, so its colour is the foreground and inherits with the rest of the chrome.
/// </summary>
public sealed class Ic8 : FrameworkElement
{
    /// <summary>
    /// Changing the kind redraws the icon from the shared mask cache.
    /// </summary>
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(string), typeof(Ic8),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// Shares the text foreground and inherits it, so a parent's foreground tints the icon unless
    /// set here.
    /// </summary>
    public static readonly DependencyProperty ForegroundProperty =
        System.Windows.Documents.TextElement.ForegroundProperty.AddOwner(typeof(Ic8),
            new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));

    public string Kind { get => (string)GetValue(KindProperty); set => SetValue(KindProperty, value); }
    public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

    public Ic8()
    {
        // Fixed at 18 by 18 unless the markup sets a size.
        Width = 18; Height = 18;
        SnapsToDevicePixels = true;
    }

    /// <summary>
    /// Keyed by kind and shared by every icon; null entries record kinds that failed to load.
    /// </summary>
    private static readonly Dictionary<string, ImageBrush> Masks = new();
    private static ImageBrush? Mask(string kind)
    {
        if (string.IsNullOrEmpty(kind)) return null;
        if (Masks.TryGetValue(kind, out var cached)) return cached;
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new System.Uri("pack://application:,,,/Assets/icons/ic8_" + kind + ".png");
            // OnLoad reads the whole image at EndInit, so the stream is not held open and a load
            // failure surfaces inside the try.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            // Frozen so the one brush can be shared by every icon using that kind.
            bmp.Freeze();
            var brush = new ImageBrush(bmp) { Stretch = Stretch.Uniform };
            brush.Freeze();
            cached = brush;
        }
        catch (System.Exception ex)
        {
            // A missing/corrupt icon PNG must never crash startup, so render nothing
            // for this kind (and cache that below) — but log why.
            Log.Write("icon " + kind, ex);
            cached = null;
        }
        Masks[kind] = cached;   // memo a miss too: retrying a broken kind every frame would spam the log
        return cached;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var m = Mask(Kind);
        // An empty or failed kind draws nothing and takes no space beyond its size.
        if (m is null) return;
        dc.PushOpacityMask(m);
        // The mask's alpha cuts the foreground fill to the icon's shape.
        dc.DrawRectangle(Foreground, null, new Rect(RenderSize));
        dc.Pop();
    }
}
