/*
 * Hosts ActivationViewModel in a WPF window: it binds the model as DataContext, runs the first
 * licence check on Loaded and forwards each button click to the matching model command. The caller
 * learns the outcome through two flags. AccessApproved is set when the model raises
 * ContinueRequested, and TransferPreparationRequested is set when the user confirms preparing a
 * transfer. Closing the window unsubscribes and disposes the model, which cancels any request
 * still running.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using EvvaDex.Core.Licensing;

namespace EvvaDex.App.Licensing
{
    public partial class ActivationWindow : Window
    {
        private readonly ActivationViewModel _model;
        public bool AccessApproved { get; private set; }
        public bool TransferPreparationRequested { get; private set; }

        public ActivationWindow(ActivationViewModel model, bool managingExisting = false)
        {
            _model = model;
            InitializeComponent();
            DataContext = model;
            // This only relabels buttons; which transfer path is offered comes from the model's
            // own constructor argument.
            if (managingExisting)
            {
                ExitButton.Content = "Close";
                ContinueButton.Content = "Return to EvvaDex";
            }
            model.ContinueRequested += ApproveAndClose;
            Loaded += async (_, _) => await model.InitialiseAsync();
            // Disposing on close cancels any running request and silences notifications, so late
            // results cannot update the closed window.
            Closed += (_, _) =>
            {
                model.ContinueRequested -= ApproveAndClose;
                model.Dispose();
            };
        }

        private void ApproveAndClose()
        {
            // The flag is set before Close, so it is already true when code waiting on the window
            // reads it.
            AccessApproved = true;
            Close();
        }

        private async void StartTrial_Click(object sender, RoutedEventArgs e) => await _model.StartTrialAsync();
        private async void Activate_Click(object sender, RoutedEventArgs e) => await _model.ActivateAsync();
        private async void Continue_Click(object sender, RoutedEventArgs e) => await _model.ContinueAsync();
        private async void Refresh_Click(object sender, RoutedEventArgs e) => await _model.RefreshAsync();
        private async void Transfer_Click(object sender, RoutedEventArgs e)
        {
            // In prepare mode the window only closes with the flag set, and no model command or
            // server request runs here.
            if (_model.CanPrepareTransfer)
            {
                if (MessageBox.Show(this, "Stop playback and open computer transfer settings? The waiting queue will be saved. Music, microphone monitoring and the audience screen will close. Your licence is not deactivated yet.", "Prepare computer transfer", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
                TransferPreparationRequested = true;
                Close();
                return;
            }
            // CanDeactivate is checked first, so no confirmation appears when the action is
            // disabled; the dialog's default answer is No.
            if (_model.CanDeactivate && MessageBox.Show(this, "Deactivate this computer? EvvaDex will be locked here before contacting the server. If the connection drops or the code is wrong, re-enter the correct purchase code and retry to finish. Once started, do not delete the licence files. Your media, library and playlists are kept.", "Deactivate EvvaDex", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                await _model.DeactivateAsync();
            }
        }
        /// <summary>
        /// Cancels only the running request; the window stays open and the model shows the stopped
        /// message.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e) => _model.CancelRequest();
        private void Exit_Click(object sender, RoutedEventArgs e) => Close();

        private void Contact_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Only the two support links shown in this window are ever opened.
            e.Handled = true;
            // The full absolute URI must match exactly, so any added path, query or different
            // scheme is refused.
            var link = e.Uri.AbsoluteUri;
            if (link != "mailto:support@singalong.example" && link != "https://singalong.example/")
            {
                return;
            }
            try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
            catch
            {
                // No mail client or browser available — at least the address is on screen to copy.
                MessageBox.Show(this, "Visit singalong.example in your browser, or email support@singalong.example from your email application.", "EvvaDex support", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
