/*
 * Runs the licensed window lifecycle of a WPF application by handing a LicensedApplicationFlow two
 * steps: showing the activation window and running the player. Each window is shown modelessly and
 * awaited through ShowUntilClosedAsync, which also finishes app startup once its content renders.
 * While the player is open, a dispatcher timer re-runs the monitor's licence check at the
 * monitor's own interval and refreshes the licence display. Access loss closes the player, and a
 * licence-management window can be opened over it. Every player handler checks a shared
 * playerClosed flag so nothing touches the player after it has closed.
 */
using EvvaDex.Core.Licensing;
using EvvaDex.Infrastructure.Licensing;
using System.Windows;
using System.Windows.Threading;

namespace EvvaDex.App.Licensing;

internal sealed class CommercialWindowHost
{
    private readonly Application application;
    private readonly ILicenceActivation activation;

    public CommercialWindowHost(Application application, ILicenceActivation activation)
    {
        this.application = application;
        this.activation = activation;
    }

    public Task RunAsync() => new LicensedApplicationFlow(activation)
        .RunAsync(ShowActivationAsync, RunPlayerAsync);

    /// <summary>
    /// Makes the activation window the main window and, once it closes, returns its AccessApproved
    /// value.
    /// </summary>
    private async Task<bool> ShowActivationAsync(CancellationToken cancellationToken)
    {
        ActivationViewModel viewModel = new(activation, false);
        ActivationWindow window = new(viewModel, false);
        application.MainWindow = window;
        await ShowUntilClosedAsync(window);
        return window.AccessApproved;
    }

    private async Task RunPlayerAsync(LicenceAccessMonitor monitor, CancellationToken cancellationToken)
    {
        MainWindow window = new();
        window.SetLicencePresentation(monitor.State);
        application.MainWindow = window;
        using CancellationTokenSource lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        DispatcherTimer timer = new(DispatcherPriority.Normal) { Interval = monitor.CheckInterval };
        bool playerClosed = false;
        ActivationWindow? licenceWindow = null;
        // Closing the player is the only response to access loss; disabling it first blocks input
        // while it closes.
        void AccessLost(LicenceSessionResult result)
        {
            if (playerClosed)
            {
                return;
            }

            window.IsEnabled = false;
            window.Close();
        }
        // On each tick, re-check, then pick up a possibly changed interval and state unless the
        // player closed during the await.
        async void CheckDue(object? sender, EventArgs args)
        {
            await monitor.CheckAsync(lifetime.Token);
            if (!playerClosed)
            {
                timer.Interval = monitor.CheckInterval;
                window.SetLicencePresentation(monitor.State);
            }
        }
        async void OpenLicenceManagement()
        {
            if (playerClosed)
            {
                return;
            }

            // Only one management window exists at a time; a second request brings the open one
            // forward instead.
            if (licenceWindow is not null)
            {
                licenceWindow.Activate();
                return;
            }

            try
            {
                licenceWindow = new ActivationWindow(new ActivationViewModel(activation, true), true)
                {
                    Owner = window,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                await ShowUntilClosedAsync(licenceWindow);
                // A transfer request tells the monitor to continue to management after the player
                // is gone, then closes the player.
                if (!playerClosed && licenceWindow.TransferPreparationRequested)
                {
                    monitor.RequestManagementAfterPlayerCloses();
                    window.Close();
                    return;
                }

                if (!playerClosed)
                {
                    // Otherwise re-check at once, so changes made in the window appear without
                    // waiting for the next tick.
                    await monitor.CheckAsync(lifetime.Token);
                    if (!playerClosed)
                    {
                        window.SetLicencePresentation(monitor.State);
                    }
                }
            }
            catch
            {
                if (!playerClosed)
                {
                    MessageBox.Show(window, "The licence window could not be opened. Please contact support@media-player.example.",
                        "EvvaDex licence", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            finally
            {
                // Cleared on every path so a later request can open a fresh window.
                licenceWindow = null;
            }
        }
        // Sets the flag first so handlers still awaiting bail out, then stops the timer and
        // cancels pending checks.
        void PlayerClosed(object? sender, EventArgs args)
        {
            playerClosed = true;
            timer.Stop();
            monitor.Dispose();
            lifetime.Cancel();
        }

        monitor.AccessLostDetected += AccessLost;
        window.LicenceManagementRequested += OpenLicenceManagement;
        window.Closed += PlayerClosed;
        timer.Tick += CheckDue;
        try
        {
            timer.Start();
            await ShowUntilClosedAsync(window);
        }
        finally
        {
            // Detaches every handler and repeats the shutdown steps, so they also run if showing
            // the player throws.
            timer.Stop();
            timer.Tick -= CheckDue;
            window.LicenceManagementRequested -= OpenLicenceManagement;
            window.Closed -= PlayerClosed;
            monitor.AccessLostDetected -= AccessLost;
            monitor.Dispose();
            lifetime.Cancel();
        }
    }

    private static async Task ShowUntilClosedAsync(Window window)
    {
        // Continuations run asynchronously, so awaiting code does not resume inside the Closed
        // event handler.
        TaskCompletionSource closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        void Closed(object? sender, EventArgs args) => closed.TrySetResult();
        window.Closed += Closed;
        window.ContentRendered += StartupReady;
        try
        {
            window.Show();
            await closed.Task;
        }
        finally
        {
            window.Closed -= Closed;
            window.ContentRendered -= StartupReady;
        }
    }

    /// <summary>
    /// Hooked to ContentRendered on every window shown through ShowUntilClosedAsync.
    /// </summary>
    private static void StartupReady(object? sender, EventArgs e) => App.FinishStartup();
}
