/*
 * Shows the startup window on its own STA thread with its own dispatcher and returns a task that
 * completes with the window once it has first rendered, or faults if creating or showing it
 * throws.
 */
using System.Windows;
using System.Windows.Threading;

namespace EvvaDex.App;

public partial class StartupWindow : Window
{
    public StartupWindow()
    {
        InitializeComponent();
    }

    internal static Task<StartupWindow> OpenAsync()
    {
        var ready = new TaskCompletionSource<StartupWindow>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        // Give the startup window an isolated UI thread so it stays
        // responsive while the main thread does its startup work.
        var dedicatedThread = new Thread(() =>
        {
            try
            {
                var window = new StartupWindow();
                // Closing the window shuts that dispatcher down, which ends Dispatcher.Run and
                // lets the thread finish.
                window.Closed += (_, _) =>
                    window.Dispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
                window.ContentRendered += (_, _) => ready.TrySetResult(window);
                window.Show();
                Dispatcher.Run();
            }
            catch (Exception ex)
            {
                ready.TrySetException(ex);
            }
        })
        {
            // As a background thread it does not keep the process alive.
            IsBackground = true,
            Name = "EvvaDex startup presentation"
        };

        dedicatedThread.SetApartmentState(ApartmentState.STA);
        dedicatedThread.Start();
        return ready.Task;
    }
}
