/*
 * The desktop start. Opens the main window on the screen named by the first argument, as
 * OfferElevation writes it (--settings [--legacy-path P], --orders, --diagnostics,
 * --environments [--environment-id ID]), and runs its startup sequence once it has loaded.
 */
using System.Windows;

namespace RaldaTra.Desktop;

public sealed class App : Application
{
    [STAThread]
    public static int Main(string[] args)
    {
        var app = new App();
        var window = new MainWindow();
        string? ValueAfter(string name) => Array.IndexOf(args, name) is var index and >= 0 && index + 1 < args.Length ? args[index + 1] : null;
        switch (args.FirstOrDefault())
        {
            case "--settings": window.NavigateToSettings(ValueAfter("--legacy-path")); break;
            case "--orders": window.NavigateToOrders(); break;
            case "--diagnostics": window.NavigateToDiagnostics(); break;
            case "--environments": window.NavigateToEnvironments(ValueAfter("--environment-id")); break;
        }
        window.Loaded += async (_, _) => await window.InitializeAsync();
        return app.Run(window);
    }

    /// <summary>Closes this instance after OfferElevation has started its elevated successor.</summary>
    public void ExitForRestart() => Shutdown();
}
