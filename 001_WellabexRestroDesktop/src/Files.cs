using System.IO;
using Wellabex.Restro.Core;

namespace Wellabex.Restro.Desktop;

/// <summary>This till's own folder, per Windows user, outside the install folder an update replaces.</summary>
internal static class Paths
{
    /// <summary>Made if it is missing, so whatever is written here has somewhere to go.</summary>
    public static string Root => Directory.CreateDirectory(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PellaNor")).FullName;

    /// <summary>A file or folder in <see cref="Root"/>.</summary>
    public static string Of(string name) => Path.Combine(Root, name);
}

/// <summary>Named JSON files in this till's folder. Nothing here throws: a bad file reads as a new one,
/// a failed write is logged.</summary>
internal static class JsonFile
{
    public static T Load<T>(string name) where T : new()
    {
        try
        {
            var file = Paths.Of(name);
            if (File.Exists(file)) return Json.Read<T>(File.ReadAllText(file));
        }
        catch (Exception e) { Log.Write(name + " not read", e); }
        return new T();
    }

    public static void Save<T>(string name, T value)
    {
        try
        {
            // Written beside and moved over, so a crash mid-write leaves the old file whole.
            var file = Paths.Of(name);
            File.WriteAllText(file + ".tmp", Json.Write(value));
            File.Move(file + ".tmp", file, overwrite: true);
        }
        catch (Exception e) { Log.Write(name + " not saved", e); }
    }

    public static void Delete(string name)
    {
        try { File.Delete(Paths.Of(name)); }
        catch (Exception e) { Log.Write(name + " not deleted", e); }
    }
}

/// <summary>till.log in this till's folder, which Settings opens. Never throws; past 1 MB the old log
/// is kept once as till.old.log.</summary>
internal static class Log
{
    private static readonly object Gate = new();

    public static void Write(string what, Exception? ex)
    {
        try
        {
            lock (Gate)
            {
                var file = Paths.Of("till.log");
                if (File.Exists(file) && new FileInfo(file).Length > 1_000_000) File.Move(file, Paths.Of("till.old.log"), overwrite: true);
                File.AppendAllText(file, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {what}{(ex == null ? "" : ": " + ex)}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
