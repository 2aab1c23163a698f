/*
 * Creates the per-user "AI Launcher" data folder and its launcher.db, then shows the main window
 * if the stored setup.complete value is "true". Otherwise it shows a setup window whose Completed
 * event swaps in the main window. Show records the window last shown, so RequestWindowActivation
 * can bring it forward from any thread through the UI dispatcher.
 */
using AILauncher.Infrastructure.Database;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace AILauncher.App;

public partial class App : Microsoft.UI.Xaml.Application
{
    /// <summary>
    /// Captured at construction on the UI thread, so activation requests from other threads are
    /// marshalled back to it.
    /// </summary>
    private readonly DispatcherQueue _dispatcher = DispatcherQueue.GetForCurrentThread();
    private Window? _window;

    public App()
    {
        InitializeComponent();
    }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        var dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AI Launcher");
        Directory.CreateDirectory(dataDirectory);
        var databasePath = Path.Combine(dataDirectory, "launcher.db");
        var configuration = new SqliteConfigurationService(databasePath);
        if (await configuration.GetAsync("setup.complete") == "true")
        {
            Show(new MainWindow(configuration, databasePath));
            return;
        }
        var setup = new SetupWindow(configuration, databasePath);
        setup.Completed += (_, _) =>
        {
            Show(new MainWindow(configuration, databasePath));
            setup.Close();
        };
        Show(setup);
    }

    /// <summary>Brings the current window forward; called when a second start is redirected here.</summary>
    public void RequestWindowActivation() => _dispatcher.TryEnqueue(() => _window?.Activate());

    private void Show(Window window)
    {
        _window = window;
        window.Activate();
    }
}
