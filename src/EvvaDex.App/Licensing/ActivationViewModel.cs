/*
 * Drives the licence activation window: each user action goes through RunAsync, which allows one
 * request at a time, links its cancellation to the model's lifetime and turns failures into a
 * displayed status. Results from the ILicenceActivation service pass through the Present
 * overloads, which store the session state, pick the heading and message, and raise one
 * all-properties change notification. The Can* properties gate each command on initialisation, the
 * busy flag, consent, the current status and a code that normalises. The public command methods
 * recheck these gates, so calling a disabled command does nothing. Until InitialiseAsync finishes,
 * only CanEdit can be true, and Dispose silences notifications and cancels any running request.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using EvvaDex.Core.Licensing;
using EvvaDex.Infrastructure.Licensing;

namespace EvvaDex.App.Licensing
{
    /// <summary>Busy-guarded licensing state for the activation window.</summary>
    public sealed class ActivationViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Performs the checks, trials and activations; transfers and deactivation are offered only
        /// when it also implements ILicenceTransferActivation.
        /// </summary>
        private readonly ILicenceActivation _activation;
        /// <summary>
        /// Chooses between the two transfer paths: true offers only preparing a transfer, false
        /// offers only deactivation.
        /// </summary>
        private readonly bool _managingPlayer;
        /// <summary>
        /// Every request token is linked to this source, so cancelling it in Dispose stops any
        /// request still running.
        /// </summary>
        private readonly CancellationTokenSource _lifetime = new();
        private CancellationTokenSource? _request;
        private bool _disposed;
        private bool _consent;
        /// <summary>
        /// Holds the typed code only until a command copies it out; commands and Dispose reset it
        /// to empty.
        /// </summary>
        private string _code = string.Empty;
        /// <summary>
        /// Stays false until the first check ends by success, cancellation or failure; until then
        /// every command gate except CanEdit is false.
        /// </summary>
        private bool _initialised;

        public ActivationViewModel(ILicenceActivation activation, bool managingPlayer = false)
        {
            _activation = activation;
            _managingPlayer = managingPlayer;
            State = new LicenceSessionResult(LicenceSessionStatus.NotActivated);
            Heading = "Welcome to EvvaDex";
            Message = "Checking this computer’s saved licence…";
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        public event Action? ContinueRequested;

        public LicenceSessionResult State { get; private set; }
        public string Heading { get; private set; }
        public string Message { get; private set; }
        public bool IsBusy { get; private set; }
        public bool CanEdit => !IsBusy && !_disposed;
        public bool CanRefresh => _initialised && CanEdit;
        /// <summary>
        /// A trial can be started only from NotActivated, never from an expired, paid or
        /// deactivated state.
        /// </summary>
        public bool CanStartTrial => _initialised && CanEdit && Consent && State.Status == LicenceSessionStatus.NotActivated;

        /// <summary>
        /// The status pattern binds before the &amp;&amp;, so the status must be one of the four
        /// listed and the code must also normalise; paid, pending and error states cannot activate.
        /// </summary>
        public bool CanActivate => _initialised && CanEdit && Consent && State.Status is LicenceSessionStatus.NotActivated
            or LicenceSessionStatus.TrialActive or LicenceSessionStatus.TrialExpired or LicenceSessionStatus.Deactivated
            && ActivationCode.Normalize(Code) is not null;

        public bool ShowTransfers => _activation is ILicenceTransferActivation
            && State.Status is LicenceSessionStatus.PaidActive or LicenceSessionStatus.DeactivationPending or LicenceSessionStatus.Deactivated;
        /// <summary>
        /// TransfersUsed must be a known count from 0 to 3, and null fails the pattern. With 3
        /// used, one more transfer may be prepared; with 4 or an unknown count, none can.
        /// </summary>
        public bool CanPrepareTransfer => _managingPlayer && _initialised && CanEdit && ShowTransfers
            && State.Status == LicenceSessionStatus.PaidActive
            && State.TransfersUsed is >= 0 and < 4;
        /// <summary>
        /// A pending deactivation can be retried whatever the transfer count, while a fresh one
        /// needs fewer than four transfers used; both need a valid code.
        /// </summary>
        public bool CanDeactivate => !_managingPlayer && _initialised && CanEdit && Consent
            && ShowTransfers
            && (State.Status == LicenceSessionStatus.DeactivationPending
                || (State.Status == LicenceSessionStatus.PaidActive
                    && State.TransfersUsed is >= 0 and < 4))
            && ActivationCode.Normalize(Code) is not null;
        public bool CanUseTransferButton => _managingPlayer ? CanPrepareTransfer : CanDeactivate;
        public string TransferButtonText => _managingPlayer
            ? "Prepare computer transfer…"
            : State.Status == LicenceSessionStatus.DeactivationPending ? "Retry deactivation" : "Deactivate this computer…";

        /// <summary>
        /// An unknown count shows as 0, and a null count compared with 4 gives false, so it gets
        /// the normal instructions rather than the limit text.
        /// </summary>
        public string TransferMessage => State.Status switch
        {
            LicenceSessionStatus.Deactivated => "This computer is deactivated. Use your purchase code on the new computer, or activate this computer again.",
            LicenceSessionStatus.DeactivationPending => "The transfer is unfinished. Enter the same purchase code above and retry. This computer stays locked until the server confirms deactivation.",
            _ => $"{State.TransfersUsed ?? 0} of 4 computer transfers used. " +
                (State.TransfersUsed >= 4 ? "The limit is reached; this computer remains activated. Contact support if you need help."
                    : _managingPlayer ? "Prepare transfer closes playback normally and keeps your waiting queue and library. It does not deactivate yet."
                    : "Enter the purchase code above. Deactivation needs internet access and stops use on this computer. Your library and playlists stay here.")
        };
        /// <summary>
        /// ContinueAsync still rechecks with the service before letting the window close, so this
        /// gate alone does not grant access.
        /// </summary>
        public bool CanContinue => _initialised && CanEdit && State.CanUseApplication;

        public bool Consent { get => _consent; set { _consent = value; Notify(); } }
        /// <summary>
        /// Null is stored as empty, so the gates and ActivationCode.Normalize never see null; each
        /// setter notifies so the dependent gates are re-read.
        /// </summary>
        public string Code { get => _code; set { _code = value ?? string.Empty; Notify(); } }

        /// <summary>
        /// The flag is set here only after a successful check; the catch blocks in RunAsync set it
        /// on failure too, so Check again becomes usable either way.
        /// </summary>
        public async Task InitialiseAsync() => await RunAsync(async token =>
        {
            Present(await _activation.CheckAsync(token));
            _initialised = true;
        });

        public Task RefreshAsync() => CanRefresh ? InitialiseAsync() : Task.CompletedTask;

        public Task StartTrialAsync() => CanStartTrial
            ? RunAsync(async token =>
            {
                Heading = "Starting your trial"; Message = "Connecting securely. Your five days start only after the server issues your trial."; Notify();
                Present(await _activation.StartTrialAsync(token));
            })
            : Task.CompletedTask;

        public Task ActivateAsync() => CanActivate
            ? RunAsync(async token =>
            {
                // The code is copied and the bound field cleared before the request, so the entry
                // box empties even if the request fails or is cancelled.
                var code = Code; Code = string.Empty; Heading = "Activating your purchase"; Message = "Checking your purchase and saving this computer’s licence…"; Notify();
                Present(await _activation.ActivateAsync(code, token));
            })
            : Task.CompletedTask;

        public Task DeactivateAsync() => CanDeactivate
            ? RunAsync(async token =>
            {
                var code = Code; Code = string.Empty;
                // The pending lock is shown before the server is contacted, which also switches
                // the button text to Retry deactivation; the service result replaces it
                // afterwards.
                State = new LicenceSessionResult(LicenceSessionStatus.DeactivationPending);
                Heading = "Deactivating this computer";
                Message = "Saving the transfer safely, then asking the server to release this computer…";
                Notify();

                // The cast holds because CanDeactivate requires ShowTransfers, which is true only
                // when _activation implements this interface.
                var result = await ((ILicenceTransferActivation)_activation).DeactivateAsync(code, token);
                Present(result.Licence);
                // A null request status keeps the licence's own message; any status other than
                // Accepted replaces it with retry guidance, and Rejected adds a hint about the
                // code.
                if (result.RequestStatus is not null and not ActivationReplyStatus.Accepted)
                {
                    Heading = "Deactivation not confirmed";
                    Message = (result.RequestStatus == ActivationReplyStatus.Rejected ? "Check the purchase code from your email. " : "The server has not confirmed the release. ")
                        + "Enter your code again and retry; the same saved transfer will be used. Do not delete licence files. Contact support@singalong.example if this continues.";
                }
                Notify();
            })
            : Task.CompletedTask;

        public Task ContinueAsync() => CanContinue
            ? RunAsync(async token =>
            {
                Present(await _activation.CheckAsync(token));
                // Re-reading the licence stops a stale state from approving access; the event is
                // skipped if the model was disposed or the request cancelled during the check.
                if (State.CanUseApplication && !_disposed && !token.IsCancellationRequested) ContinueRequested?.Invoke();
            })
            : Task.CompletedTask;

        public void CancelRequest() => _request?.Cancel();

        private async Task RunAsync(Func<CancellationToken, Task> operation)
        {
            // A call made while busy is dropped rather than queued, so a second click during a
            // request is ignored.
            if (IsBusy || _disposed) return;
            IsBusy = true;
            // Linked to the lifetime source so both CancelRequest and Dispose cancel the
            // operation; the using disposes it only after the finally block has cleared _request.
            using var request = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            try
            {
                _request = request; Notify(); await operation(request.Token);
            }
            catch (OperationCanceledException)
            {
                // The last status is kept, but the message warns that the server may already have
                // acted; marking the model initialised unlocks Check again.
                if (!_disposed) { Heading = "Request stopped"; Message = "A request may already have reached the server. Use Check again before retrying; this does not restart a trial."; _initialised = true; }
            }
            catch
            {
                if (!_disposed)
                {
                    // Any other exception replaces the previous state with ServiceUnavailable.
                    State = new LicenceSessionResult(LicenceSessionStatus.ServiceUnavailable);
                    Heading = "We couldn’t check your licence";
                    Message = "Use Check again, or contact support@singalong.example. Your music, catalogue and playlists have not been removed.";
                    _initialised = true;
                }
            }
            finally
            {
                _request = null; IsBusy = false; Notify();
            }
        }

        /// <summary>
        /// The status text from the licence is set first, then overridden when the request failed;
        /// Accepted and unlisted statuses keep the status text. A DeviceMismatch reply, for
        /// example, shows the mismatch text, with the still-available note added only when the
        /// stored state can use the application.
        /// </summary>
        private void Present(LicenceActivationResult result)
        {
            Present(result.Licence);
            var reply = result.RequestStatus switch
            {
                ActivationReplyStatus.Missing => "Check the licence code from your purchase email.",
                ActivationReplyStatus.Rejected => "That purchase could not be activated. Check your code or contact support.",
                ActivationReplyStatus.DeviceMismatch => "This licence needs attention. Deactivate the old computer first; if it is broken, contact support@singalong.example.",
                ActivationReplyStatus.ServiceUnavailable => "The activation service is temporarily unavailable, or EvvaDex could not connect. Please try again later or contact support@singalong.example.",
                ActivationReplyStatus.InvalidResponse => "The activation reply could not be verified. Please try again or contact support.",
                _ => null
            };
            if (reply is not null)
            {
                Heading = "Activation not completed";
                Message = reply + (State.CanUseApplication ? " Your existing licence is still available below." : "");
            }
            Notify();
        }

        private void Present(LicenceSessionResult state)
        {
            // Results that arrive after Dispose are ignored, so a closed window's model is not
            // changed.
            if (_disposed) return;
            State = state;
            (Heading, Message) = state.Status switch
            {
                LicenceSessionStatus.NotActivated => ("Your music. Your stage.", "Start the full five-day trial, or enter the code from your purchase email."),
                LicenceSessionStatus.TrialActive => ("Your full-feature trial is ready", state.TrialEndsAt is { } end ? $"Trial ends {end.ToLocalTime():dd MMM yyyy, HH:mm zzz}. All three modes and the included skins are available." : "Your saved trial is active. All three modes and the included skins are available."),
                LicenceSessionStatus.PaidActive => ("EvvaDex is yours", "This computer is activated. Your paid app works offline and does not expire when optional email support ends."),
                LicenceSessionStatus.DeactivationPending => ("Finish this computer’s transfer", "Deactivation is awaiting confirmation. Playback is locked on this computer. Enter your purchase code and choose Retry deactivation below; your library and playlists are safe."),
                LicenceSessionStatus.Deactivated => ("This computer is deactivated", "You can now activate the new computer with your purchase code. Your music, catalogue and playlists have not been removed from this computer."),
                LicenceSessionStatus.TrialExpired => ("Your five-day trial has finished", "Activate a purchase to continue. Your music, catalogue and saved playlists have not been removed."),
                LicenceSessionStatus.ClockChanged => ("Please check this computer’s clock", "Set the correct date and time, then choose Check again. If this continues, contact support; do not delete your licence files."),
                LicenceSessionStatus.InvalidLicence => ("This licence could not be verified", "Use Check again, or contact support@singalong.example. Do not delete your licence files or media."),
                LicenceSessionStatus.StorageUnavailable => ("Your licence could not be saved", "Check that your Windows account can save EvvaDex settings, then choose Check again. Contact support if this continues."),
                LicenceSessionStatus.Busy => ("Another licence check is in progress", "Close any other EvvaDex window, then choose Check again."),
                _ => ("Your saved licence needs attention", "Use Check again, or contact support@singalong.example. Your media and playlists have not been removed; do not delete your licence files.")
            };
            Notify();
        }

        private void Notify()
        {
            // A null property name tells bindings that every property changed, so one call
            // refreshes all the computed gates and texts.
            if (!_disposed) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        }

        public void Dispose()
        {
            if (_disposed) return;
            // Cancelling the lifetime source also cancels any linked request token; clearing
            // ContinueRequested drops the window's handler, and _code is wiped.
            _disposed = true; _code = string.Empty; _lifetime.Cancel(); _lifetime.Dispose(); ContinueRequested = null;
        }
    }
}
