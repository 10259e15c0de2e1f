using System;
using System.Windows;
using Wellabex.Restro.Desktop.ViewModels;

namespace Wellabex.Restro.Desktop;

public partial class App : Application
{
    /// <summary>Set from &quot;--shots &lt;folder&gt;&quot;: render screens with sample data instead of running the till.</summary>
    public string? ShotsDir { get; init; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Hooked before anything else runs, so faults in Init, Load or the first screen are
        // caught. A handled crash is logged and the till keeps going.
        DispatcherUnhandledException += OnCrash;
        AppDomain.CurrentDomain.UnhandledException += (_, x) => Log.Write("unhandled", x.ExceptionObject as Exception);
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, x) => { Log.Write("unobserved task", x.Exception); x.SetObserved(); };

        if (ShotsDir != null)
        {
            // rendering the screens is the whole job; no till, no updates
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Hub.Init(new DemoServer());
            // Queued on the dispatcher so it starts once startup returns. The number Shots.Run
            // gives back becomes the process exit code; a run that throws still ends it, with 1.
            Dispatcher.InvokeAsync(async () =>
            {
                var code = 1;
                try { code = await Shots.Run(ShotsDir); }
                catch (Exception ex) { Log.Write("shots", ex); }
                Shutdown(code);
            });
            return;
        }

        Hub.Init(null);
        Bells.Load();
        var vm = new ShellVM();
        var win = new MainWindow { DataContext = vm };
        MainWindow = win;
        win.Show();
        vm.Start();
    }

    private void OnCrash(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        if (ShotsDir != null)
        {
            var ex = e.Exception;
            while (ex.InnerException != null) ex = ex.InnerException;
            Shots.Faults.Add("crash: " + ex.GetType().Name + ": " + ex.Message);
            e.Handled = true;
            return;
        }
        Log.Write("crash", e.Exception);
        e.Handled = true;
        // Even the apology may throw; a crash handler must never throw itself.
        try { ShellVM.I?.Say("Something went wrong there — it is written down. The till goes on."); } catch { }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Hub.I is null if startup never reached Init. Any failure is ignored so exit still
        // completes.
        try { Hub.I?.Updater.ApplyOnExit(); } catch { }
        base.OnExit(e);
    }
}
