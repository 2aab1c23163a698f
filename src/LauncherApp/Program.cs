/*
 * Starts a single-instance WinUI app. A second launch hands its activation to the registered main
 * instance and exits without starting XAML. In the main instance, an activation can arrive before
 * the App exists. It is then recorded in a flag that the startup callback consumes, so the request
 * is neither lost nor handled twice.
 */
using AILauncher.Infrastructure.Diagnostics;

namespace AILauncher.App;

public static class Program
{
    private const string MainInstanceKey = "oblerel.Main";
    private static App? _app;
    /// <summary>
    /// Set to 1 when an activation arrives before _app is published, and cleared by whichever side
    /// exchanges it back to 0 first.
    /// </summary>
    private static int _pendingActivation;

    [STAThread]
    public static void Main(string[] args) => MainAsync(args).GetAwaiter().GetResult();

    private static async Task MainAsync(string[] args)
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        if (args.Contains("--verify-localization", StringComparer.Ordinal))
        {
            LocalizationSmokeCheck.Run();
            return;
        }
        var activation = Microsoft.Windows.AppLifecycle.AppInstance.GetCurrent().GetActivatedEventArgs();
        // The first process to register this key becomes the main instance, and later processes
        // forward their activation arguments and return.
        var mainInstance = Microsoft.Windows.AppLifecycle.AppInstance.FindOrRegisterForKey(MainInstanceKey);
        if (!mainInstance.IsCurrent)
        {
            await mainInstance.RedirectActivationToAsync(activation);
            return;
        }
        mainInstance.Activated += OnActivated;
        Microsoft.UI.Xaml.Application.Start(_ =>
        {
            Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext.SetSynchronizationContext(
                new Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(
                    Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread()));
            var app = new App();
            Volatile.Write(ref _app, app);
            // Consumes an activation that arrived before the app was published, so it is not lost.
            if (Interlocked.Exchange(ref _pendingActivation, 0) == 1)
            {
                app.RequestWindowActivation();
            }
        });
    }

    private static void OnActivated(object? sender, Microsoft.Windows.AppLifecycle.AppActivationArguments args)
    {
        var app = Volatile.Read(ref _app);
        if (app is not null)
        {
            app.RequestWindowActivation();
            return;
        }
        // _app is read again after the flag is set, in case the startup callback published the app
        // and checked the flag in between. Because the exchange returns 1 to only one caller, only
        // the startup callback or this handler calls RequestWindowActivation for the recorded
        // activation.
        Interlocked.Exchange(ref _pendingActivation, 1);
        app = Volatile.Read(ref _app);
        if (app is not null && Interlocked.Exchange(ref _pendingActivation, 0) == 1)
        {
            app.RequestWindowActivation();
        }
    }
}
