/*
 * Runs a three-step setup wizard (media folders, speaker output, ready) over an IQuickSetupActions
 * object, showing one page at a time according to _step. Each step's data comes from a snapshot
 * that is re-read after every action that can change it. Long-running actions go through RunAsync,
 * which holds _busy, exposes a cancellation source while cancellable, and redraws the page
 * afterwards. Closing while busy is deferred until the action ends, and the saved outcome
 * ("complete" or "later") plus RequestedMode tell the caller how setup ended.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvvaDex.Core;

namespace EvvaDex.App;
public partial class QuickSetupWindow : Window
{
    private readonly IQuickSetupActions _actions;
    private CancellationTokenSource? _operation;
    private bool _busy;
    private bool _closed;
    private bool _closeRequested;
    private bool _outcomeSaved;
    private int _step;
    /// <summary>
    /// Holds the snapshot until the constructor's first read replaces it; AudioReady false keeps
    /// Test sound disabled.
    /// </summary>
    private QuickSetupSnapshot _snapshot = new(0, 0, 0, 0, Array.Empty<AudioDeviceOption>(), null, false);
    /// <summary>
    /// Stays true while the constructor fills the mode and output selectors, so their change
    /// handlers neither redraw nor overwrite the sound message.
    /// </summary>
    private bool _initializing = true;
    /// <summary>
    /// Set only when the user finishes on the last step with a mode tag that parses; leaving by
    /// Later or closing keeps it null.
    /// </summary>
    public HostMode? RequestedMode { get; private set; }
    public QuickSetupWindow(IQuickSetupActions actions, HostMode initialMode = HostMode.MediaPlayer)
    {
        _actions = actions;
        InitializeComponent();
        // Matches the item whose Tag equals the enum name; with no match the selection is null and
        // the first-song help text is never filled.
        ModeSelector.SelectedItem = ModeSelector.Items.OfType<ComboBoxItem>().FirstOrDefault(item => item.Tag as string == initialMode.ToString());
        RefreshSnapshot();
        _initializing = false;
        UpdatePage();
        Closing += OnClosing;
        // Marks the window closed so code resuming after an await stops touching controls, and
        // stops any running action.
        Closed += (_, _) => { _closed = true; _operation?.Cancel(); };
    }
    private void RefreshSnapshot()
    {
        var s = _actions.ReadSnapshot();
        _snapshot = s;
        FolderSummaryText.Text = s.Folders == 0 ? "No folders added yet — you can skip this for now." : $"{s.Folders:N0} saved folder(s)";
        LibrarySummaryText.Text = s.LibrarySummary;
        ReadySummaryText.Text = s.AvailableItems == 0 ? "No available media yet. You can still explore, then use Add folder in your chosen mode." : s.LibrarySummary;
        OutputSelector.ItemsSource = s.Outputs;
        // Null identifiers compare as empty strings, so a null saved output matches a device with
        // a null identifier; with no match the selection is null and the message below asks the
        // user to reconnect or choose.
        OutputSelector.SelectedItem = s.Outputs.FirstOrDefault(o => string.Equals(o.DeviceIdentifier ?? "", s.SelectedOutput ?? "", StringComparison.Ordinal));
        if (!s.AudioReady) SoundResultText.Text = "The playback engine is unavailable. You can finish setup and try again later; no sound test is available.";
        else if (OutputSelector.SelectedItem is null) SoundResultText.Text = "Your saved output is not currently connected. Reconnect it or explicitly choose another device.";
        else SoundResultText.Text = "Nothing plays until you press Test sound. The short tone does not change your music volume or turn on a microphone.";
    }
    private void UpdatePage()
    {
        MediaPage.Visibility = _step == 0 ? Visibility.Visible : Visibility.Collapsed;
        SpeakersPage.Visibility = _step == 1 ? Visibility.Visible : Visibility.Collapsed;
        ReadyPage.Visibility = _step == 2 ? Visibility.Visible : Visibility.Collapsed;
        TextBlock[] labels = [MediaStepLabel, SpeakersStepLabel, ReadyStepLabel];
        // Highlights the label of the current step and dims the other two.
        for (var i = 0; i < labels.Length; i++) labels[i].Foreground = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(i == _step ? "#A9D8FF" : "#A3B5CD"));
        NextButton.Content = _step == 2 ? "Let's go" : "Next";
        BackButton.IsEnabled = !_busy && _step > 0;
        NextButton.IsEnabled = !_busy;
        LaterButton.IsEnabled = !_busy;
        AddFolderButton.IsEnabled = !_busy;
        OutputSelector.IsEnabled = !_busy;
        KeepOutputCheck.IsEnabled = !_busy;
        ModeSelector.IsEnabled = !_busy;
        RefreshOutputsButton.IsEnabled = !_busy;
        // Test sound needs an idle window, Keep unchecked, a ready engine and a selected device.
        TestSoundButton.IsEnabled = !_busy && !(KeepOutputCheck.IsChecked == true) && _snapshot.AudioReady && OutputSelector.SelectedItem is AudioDeviceOption;
        CancelOperationButton.Visibility = _operation is null ? Visibility.Collapsed : Visibility.Visible;
        if (ModeSelector.SelectedItem is ComboBoxItem item && item.Tag is string raw && Enum.TryParse<HostMode>(raw, out var mode))
            FirstSongText.Text = QuickSetupState.FirstSongHelp(mode);
    }
    /// <summary>
    /// Returns without running if another action is active or the window has closed. A
    /// non-cancellable action leaves _operation null, which hides the Cancel button. Failures only
    /// become messages. The finally block reopens the controls and, if OnClosing deferred a close,
    /// calls Close again, which now succeeds because _busy is false.
    /// </summary>
    private async Task RunAsync(Func<CancellationToken, Task> action, string message, bool cancellable = true)
    {
        if (_busy || _closed) return;
        _busy = true;
        using var cancellation = new CancellationTokenSource();
        _operation = cancellable ? cancellation : null;
        MessageText.Text = message;
        UpdatePage();
        try { await action(cancellation.Token); }
        catch (OperationCanceledException) { if (!_closed) MessageText.Text = "Cancelled. Your existing collection is unchanged."; }
        catch (Exception) { if (!_closed) MessageText.Text = "That step could not finish. Check the folder or audio device and try again. You can also set this up later."; }
        finally
        {
            _operation = null;
            _busy = false;
            if (!_closed)
            {
                UpdatePage();
                if (_closeRequested) Close();
            }
        }
    }
    /// <summary>
    /// Errors from the action are caught inside RunAsync, so this async void handler does not throw
    /// them.
    /// </summary>
    private async void AddFolder_Click(object sender, RoutedEventArgs e) =>
        await RunAsync(async token =>
        {
            var message = await _actions.AddFolderAsync(this, token);
            // The window can close while the folder dialog or scan is running.
            if (_closed) return;
            RefreshSnapshot();
            MessageText.Text = message ?? "No folder selected. You can add one later.";
        }, "Reading your media safely. Large collections can take a little while…");
    private async void RefreshOutputs_Click(object sender, RoutedEventArgs e) =>
        await RunAsync(async _ =>
        {
            await _actions.RefreshOutputsAsync();
            if (_closed) return;
            RefreshSnapshot();
            MessageText.Text = "Device list refreshed. Choose an output and test it.";
        }, "Refreshing the device list…", false);
    private async void TestSound_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || OutputSelector.SelectedItem is not AudioDeviceOption output || KeepOutputCheck.IsChecked == true) return;
        SoundResultText.Text = "Checking this output. No microphone is used.";
        await RunAsync(async token =>
        {
            // Each catch sets the sound-specific text and rethrows, so RunAsync still writes its
            // own general message.
            try { await _actions.TestSoundAsync(output.DeviceIdentifier, token); }
            catch (OperationCanceledException) { if (!_closed) SoundResultText.Text = "Sound test stopped. You can test again when ready."; throw; }
            catch { if (!_closed) SoundResultText.Text = "The sound test could not finish. Check the connection or choose another output."; throw; }
            if (!_closed)
            {
                SoundResultText.Text = $"Test finished on {output.Description}. Did you hear both notes? If not, check your equipment or try a different output.";
                MessageText.Text = "Only you can confirm that the sound came from the right speaker.";
            }
        }, "Playing two quiet notes. Cancel stops the test.");
    }
    private async void Next_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        MessageText.Text = "";
        // Step 0 has nothing to save before moving on.
        if (_step == 0) { _step = 1; UpdatePage(); return; }
        if (_step == 1)
        {
            // Keeping the current output skips saving a device.
            if (KeepOutputCheck.IsChecked == true) { _step = 2; UpdatePage(); return; }
            if (OutputSelector.SelectedItem is not AudioDeviceOption output || !_snapshot.AudioReady)
            { MessageText.Text = "Choose a connected output, or tick Keep my current output to continue without changing it."; return; }
            // The step advances inside the action only after saving succeeds; RunAsync's final
            // UpdatePage shows the ready page.
            await RunAsync(async _ => { await _actions.SelectOutputAsync(output.DeviceIdentifier); if (!_closed) { MessageText.Text = $"Output saved: {output.Description}."; _step = 2; } }, "Saving your speaker choice…", false);
            return;
        }
        // If the outcome cannot be saved, the window stays open on the last step.
        if (!SaveOutcome("complete")) return;
        if (ModeSelector.SelectedItem is ComboBoxItem item && item.Tag is string raw && Enum.TryParse<HostMode>(raw, out var mode))
            RequestedMode = mode;
        Close();
    }
    /// <summary>
    /// Setting _outcomeSaved stops OnClosing from overwriting "complete" with "later".
    /// </summary>
    private bool SaveOutcome(string outcome)
    {
        try { _actions.SaveOutcome(outcome); _outcomeSaved = true; return true; }
        catch { MessageText.Text = "Your setup preference could not be saved. You can close this window; the guide may appear again next time."; return false; }
    }
    /// <summary>
    /// If busy, cancels the action, cancels this close and lets RunAsync close afterwards.
    /// Otherwise records "later" when nothing was saved; a failed save only sets a message and the
    /// window still closes.
    /// </summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_closed) return;
        _operation?.Cancel();
        if (_busy)
        {
            _closeRequested = true;
            e.Cancel = true;
            MessageText.Text = "Finishing the current operation safely, then closing…";
            return;
        }
        if (!_outcomeSaved) SaveOutcome("later");
    }
    /// <summary>
    /// Sets _closed without closing, so a later close skips OnClosing's work and saves no "later"
    /// outcome, and RunAsync starts nothing new.
    /// </summary>
    public void StopForOwnerClose()
    {
        _closed = true;
        _operation?.Cancel();
    }
    private void Later_Click(object sender, RoutedEventArgs e) { if (!_busy) Close(); }
    private void Back_Click(object sender, RoutedEventArgs e) { if (!_busy && _step > 0) { _step--; MessageText.Text = ""; UpdatePage(); } }
    private void CancelOperation_Click(object sender, RoutedEventArgs e) => _operation?.Cancel();
    private void Output_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Calls from RefreshSnapshot inside a running action are ignored here, so the message it
        // just wrote is kept.
        if (_initializing || _busy) return;
        SoundResultText.Text = "Press Test sound to check this output. Next saves the choice; merely selecting or testing it does not change your playback output.";
        UpdatePage();
    }
    private void KeepOutput_Changed(object sender, RoutedEventArgs e) { if (!_initializing) UpdatePage(); }
    private void Mode_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (!_initializing) UpdatePage(); }
}
