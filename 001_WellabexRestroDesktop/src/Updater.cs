using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using Velopack;

namespace Wellabex.Restro.Desktop;

/// <summary>Updates through Velopack: found and downloaded while the till is used, put in on a restart
/// or when the till closes. A till not installed by Velopack (a build run by hand) checks nothing.</summary>
internal sealed partial class Updater : ObservableObject
{
    /// <summary>The release feed, on the server Hub.Url talks to.</summary>
    public const string Feed = "https://restaurant-billing.example/releases/desktop";

    private readonly UpdateManager? manager = Make();
    private UpdateInfo? found;
    private bool started;

    /// <summary>The version downloaded and waiting; null when none. <see cref="ReadyNotes"/> is set first,
    /// because the shell reads the notes when this changes.</summary>
    [ObservableProperty] private string? readyVersion;
    [ObservableProperty] private string readyNotes = "";

    /// <summary>The running version, sent to the server and shown in Settings.</summary>
    public string Version { get; }

    public Updater()
    {
        Version = (manager is { IsInstalled: true } ? manager.CurrentVersion?.ToString() : null)
            ?? Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "1.0.0";
    }

    private static UpdateManager? Make()
    {
        try { return new UpdateManager(Feed); }
        catch (Exception e) { Log.Write("updates off", e); return null; }
    }

    /// <summary>Once per run, whichever sign-in calls it; never in the demo.</summary>
    public void Start()
    {
        if (started || Hub.Demo) return;
        started = true;
        _ = Check();
    }

    /// <summary>A failure is only logged: a till is often without the internet.</summary>
    public async Task Check()
    {
        if (manager is not { IsInstalled: true }) return;
        try
        {
            var update = await manager.CheckForUpdatesAsync();
            if (update == null) return;
            await manager.DownloadUpdatesAsync(update);
            found = update;
            ReadyNotes = PlainNotes(update.TargetFullRelease.NotesMarkdown ?? "");
            ReadyVersion = update.TargetFullRelease.Version.ToString();
        }
        catch (Exception e) { Log.Write("update check", e); }
    }

    private VelopackAsset? Staged => manager?.UpdatePendingRestart ?? found?.TargetFullRelease;

    /// <summary>The till closes, the update goes in, and the till opens again.</summary>
    public void RestartNow()
    {
        if (Staged is { } asset) manager!.ApplyUpdatesAndRestart(asset);
    }

    /// <summary>When the till closes with an update downloaded, it goes in quietly after.</summary>
    public void ApplyOnExit()
    {
        if (Staged is { } asset) manager!.WaitExitThenApplyUpdates(asset, silent: true, restart: false);
    }

    /// <summary>Release notes as plain lines: headings dropped, "-" and "*" items as "•", no bold marks.</summary>
    public static string PlainNotes(string markdown) => string.Join("\n", markdown.Split('\n')
        .Select(l => l.Trim())
        .Where(l => !l.StartsWith('#'))
        .Select(l => (l.StartsWith("- ") || l.StartsWith("* ") ? "• " + l[2..] : l).Replace("**", "")));
}
