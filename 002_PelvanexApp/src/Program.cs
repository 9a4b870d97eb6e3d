/*
 * Entry point that decides how a launch proceeds. Outside dev mode it may run uninstall, a legacy
 * upgrade, install or upgrade, or pass control to the installed copy. Otherwise a named mutex
 * allows a single instance: a later launch forwards its pelvanex: link or request to the first
 * one. The first launch builds a WPF Application around a Controller that saves on crash, exit and
 * sign-out.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Pelvanex.App;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // The flag can already be true before args are read, and --dev only turns it on.
        Paths.Dev = Paths.Dev || args.Contains("--dev");
        if (!Paths.Dev)
        {
            if (args.Contains("--uninstall")) return SetupWindow.Run(SetupWindow.Mode.Uninstall);

            var legacy = LegacyUpgrade.Parse(args, runningInstalled: SetupPlan.Same(Environment.ProcessPath ?? "", Install.Exe));
            if (legacy.FromUpdater) return SetupWindow.RunFrom1x(legacy);

            // A step not matched below falls through to the normal single-instance start.
            switch (SetupPlan.Decide(dev: false, Environment.ProcessPath ?? "", Install.Exe,
                Install.InstalledVersion(), Controller.Version))
            {
                case SetupPlan.Step.Install: return SetupWindow.Run(SetupWindow.Mode.Install);
                case SetupPlan.Step.Upgrade: return SetupWindow.Run(SetupWindow.Mode.Upgrade);
                case SetupPlan.Step.Open:
                    // Hand over to the installed copy.
                    Native.LetOthersTakeForeground();
                    Install.Launch("--opened");
                    return 0;
            }
        }

        // One instance: a second launch passes its link or request to the running one.
        using var guard = new Mutex(true, Paths.Dev ? "app.pelvanex.desktop.dev" : "app.pelvanex.desktop", out var first);
        var addr = args.FirstOrDefault(a => a.StartsWith("pelvanex:", StringComparison.OrdinalIgnoreCase));
        if (!first)
        {
            Native.LetOthersTakeForeground();
            // A link wins over --opened, which wins over the default "show records" request.
            DebugServer.Send(addr is not null ? "url " + addr
                : args.Contains("--opened") ? "setup opened" : "show records");
            return 0;
        }

        Controller.Link = addr;
        Controller.Arrived = args.FirstOrDefault(
            a => a is "--installed" or "--updated" or "--opened");
        // Closing windows does not end the process, so Run returns only after an explicit
        // Shutdown.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.ThemeMode = ThemeMode.Light;
        // UI exceptions are logged and marked handled so they don't end the app.
        app.DispatcherUnhandledException += (_, e) => { Log.Debug($"ui: unhandled {e.Exception.GetType().Name}: {e.Exception.Message}\n{e.Exception.StackTrace}"); e.Handled = true; };
        var controller = new Controller(app) { Background = args.Contains("--background") };
        AppDomain.CurrentDomain.UnhandledException += (_, e) => { Log.Debug($"app: crashed {e.ExceptionObject}"); controller.SaveNow("crash"); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => controller.SaveNow("exit");
        TaskScheduler.UnobservedTaskException += (_, e) => { Log.Debug("app: unobserved " + e.Exception.InnerException?.GetType().Name + ": " + e.Exception.InnerException?.Message); e.SetObserved(); };
        app.SessionEnding += (_, _) => controller.SaveNow("windows signing out");
        // Launch waits for Startup so that it runs inside app.Run.
        app.Startup += (_, _) => controller.Launch();
        return app.Run();
    }
}
