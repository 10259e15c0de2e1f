using System;
using System.Threading;
using Velopack;

namespace Wellabex.Restro.Desktop;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // any start while an update is staged applies it and relaunches, so the new version
        // holds the till instead of holding it against the launcher
        VelopackApp.Build().Run();

        // "--shots <folder>": paint every screen with sample data and quit. Lets me check what it
        // actually looks like rather than trusting the XAML.
        if (args.Length >= 2 && args[0] == "--shots")
        {
            // Shots mode skips the mutex, so it can run beside an open till.
            var app = new App { ShotsDir = args[1] };
            app.InitializeComponent();
            app.Run();
            return;
        }

        // the till is the till: one window, one place to send the launcher back to
        using var instance = new Mutex(true, @"Local\PellaNor.Till", out bool first);
        // The mutex stays owned until Main returns. A later start only brings the open "PellaNor"
        // window forward and exits.
        if (!first) { Win32.BringForward("PellaNor"); return; }

        var a = new App();
        a.InitializeComponent();
        a.Run();
    }
}
