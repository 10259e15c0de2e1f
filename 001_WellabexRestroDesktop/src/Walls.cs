using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Wellabex.Restro.Desktop;

/// <summary>The wallpaper behind the floor and the order screen: a picture shipped with the till, the
/// user's own ("own", kept as wall.jpg in this till's folder) or none ("plain").</summary>
internal static class Walls
{
    public sealed record Wall(string Id, string Name, string? Pack);

    public static IReadOnlyList<Wall> Presets { get; } =
    [
        new("evening-cafe", "Evening café", "pack://application:,,,/Assets/walls/wall-evening-cafe.jpg"),
        new("sunny-cafe", "Sunny café", "pack://application:,,,/Assets/walls/wall-sunny-cafe.jpg"),
    ];

    private static string Own => Paths.Of("wall.jpg");
    public static bool HasOwn => File.Exists(Own);

    /// <summary>Null for "plain", an unknown id, or a picture that is not there.</summary>
    public static ImageSource? Load(string id)
    {
        var at = id == "own" ? (HasOwn ? Own : null) : Presets.FirstOrDefault(w => w.Id == id)?.Pack;
        if (at == null) return null;
        try
        {
            var b = new BitmapImage();
            b.BeginInit();
            b.UriSource = new Uri(at);
            // Read whole and not cached by its address, so the own picture can be replaced under the same name.
            b.CacheOption = BitmapCacheOption.OnLoad;
            b.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            b.EndInit();
            b.Freeze();
            return b;
        }
        catch (Exception e) { Log.Write("wallpaper " + id, e); return null; }
    }

    /// <summary>The picture is drawn again at most 1920 wide as wall.jpg. Throws when it cannot be read.</summary>
    public static void SetOwn(string file)
    {
        BitmapSource picture;
        using (var s = File.OpenRead(file))
            picture = BitmapFrame.Create(s, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
        if (picture.PixelWidth > 1920)
            picture = new TransformedBitmap(picture, new ScaleTransform(1920.0 / picture.PixelWidth, 1920.0 / picture.PixelWidth));
        var jpeg = new JpegBitmapEncoder { QualityLevel = 85 };
        jpeg.Frames.Add(BitmapFrame.Create(picture));
        using var m = new MemoryStream();
        jpeg.Save(m);
        File.WriteAllBytes(Own, m.ToArray());
    }

    public static string NameOf(string id) =>
        id == "own" ? "Your picture" : Presets.FirstOrDefault(w => w.Id == id)?.Name ?? "Plain";

    /// <summary>The presets in turn, then the own picture if there is one, then plain, then round again.</summary>
    public static string Next(string id)
    {
        var ids = Presets.Select(w => w.Id).Concat(HasOwn ? ["own", "plain"] : ["plain"]).ToList();
        return ids[(ids.IndexOf(id) + 1) % ids.Count];
    }
}
