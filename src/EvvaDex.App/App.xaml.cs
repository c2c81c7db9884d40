/*
 * Opens a startup window, creates the licence runtime, runs the window host until it ends, then
 * closes the startup window and shuts down. If the runtime cannot be created, its message is shown
 * and the app exits with code 1.
 */
using System.Windows;
using EvvaDex.App.Licensing;

namespace EvvaDex.App;

public partial class App : Application
{
    private static Task<StartupWindow>? _startup;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _startup = StartupWindow.OpenAsync();
        CommercialLicenceRuntime runtime;
        try
        {
            runtime = CommercialLicenceRuntime.Create();
        }
        catch (Exception ex)
        {
            FinishStartup();
            MessageBox.Show(ex.Message, "EvvaDex licence", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        try
        {
            await new CommercialWindowHost(this, runtime.Activation).RunAsync();
        }
        finally
        {
            runtime.Dispose();
            FinishStartup();
            Shutdown();
        }
    }

    /// <summary>
    /// The exchange lets only the first call act. The window is closed on its own dispatcher, and
    /// only if opening it succeeded.
    /// </summary>
    internal static void FinishStartup()
        => Interlocked.Exchange(ref _startup, null)?.ContinueWith(
            startup => startup.Result.Dispatcher.BeginInvoke(startup.Result.Close),
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnRanToCompletion,
            TaskScheduler.Default);
}
