/*
 * Code-behind for a sound studio window that mirrors a SoundStudioSettings record into sliders,
 * combo boxes and checkboxes, and turns user edits back into new settings. The host pushes state
 * in through SetSettings, SetDevices, SetMusicState, SetMicrophoneState and UpdateMeters. Three of
 * these raise _updating so that control handlers fired by their own assignments return without
 * publishing. A user edit builds a copy of _settings with one member changed and runs it back
 * through SetSettings, which normalizes it and re-syncs the controls, before SettingsChanged
 * carries the result out. Mic on/off, output choice, music volume and device refresh are only
 * raised as events, and _busy stays set until the host calls SetMicrophoneState.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EvvaDex.App;

public partial class SoundStudioWindow : Window
{
    /// <summary>
    /// Preset_Changed indexes this array by VocalPresets.SelectedIndex, so its order must match the
    /// combo's items.
    /// </summary>
    private static readonly string[] PresetNames = ["Clean Voice", "Warm Vocal", "Small Stage", "Concert Hall", "Rock Echo"];

    public event Action<SoundStudioSettings>? SettingsChanged;
    public event Action<double>? MusicVolumeChanged;
    public event Action<string>? OutputDeviceRequested;
    public event Action<bool>? MicMonitoringRequested;
    public event Action? RefreshDevicesRequested;

    private SoundStudioSettings _settings = new();
    /// <summary>
    /// Starts true so change handlers fired while InitializeComponent sets initial control values
    /// do nothing; the first SetSettings call in the constructor clears it in its finally block.
    /// </summary>
    private bool _updating = true;
    private bool _micRunning;
    /// <summary>
    /// Set by MicToggle_Click and cleared only through SetMicrophoneState.
    /// </summary>
    private bool _busy;
    private bool _toneAvailable;
    private KaraokeSkinOption? _skin;

    public SoundStudioWindow()
    {
        InitializeComponent();
        // The skin is applied before anything else so the palette resources are in place before
        // the first appearance update.
        SetSkin(KaraokeSkinOption.StudioLime);
        SetSettings(_settings);
        SetMusicState(70, "0", "100%", false);
        SetMicrophoneState(false, "Choose an input below, then turn the mic on.");
    }

    public void SetSkin(KaraokeSkinOption skin)
    {
        ArgumentNullException.ThrowIfNull(skin);
        // The skin is looked up again by its Id and compared with the current one, so setting the
        // same skin twice skips reapplying the palette.
        var normalized = KaraokeSkinOption.FromId(skin.Id);
        if (normalized == _skin) return;
        _skin = normalized;
        KaraokeSkinPalette.Apply(Resources, normalized);
        UpdateMicrophoneAppearance();
    }

    private void UpdateMicrophoneAppearance()
    {
        // Falls back to the default skin if no skin has been stored yet.
        var skin = _skin ?? KaraokeSkinOption.StudioLime;
        // A running mic gets a skin-tinted brush, and a stopped one uses the StudioButtonMetal
        // resource.
        MicToggleButton.Background = _micRunning
            ? KaraokeSkinPalette.BrushFor(skin, "#C2F64A")
            : (Brush)FindResource("StudioButtonMetal");
        MicToggleButton.Foreground = KaraokeSkinPalette.BrushFor(skin, _micRunning ? "#162006" : "#F0F6E9");
    }

    public void SetSettings(SoundStudioSettings settings)
    {
        _updating = true;
        try
        {
            // The normalized copy is stored, so the controls and every later `with` copy start
            // from normalized values.
            _settings = settings.Normalize();
            // Enum values double as combo indexes, so the enum order must match the combo item
            // order.
            RoutingMode.SelectedIndex = (int)_settings.RoutingMode;
            InputChannel.SelectedIndex = (int)_settings.InputChannel;
            // If the saved identifier matches no listed device, FirstOrDefault yields null and the
            // selection is cleared, which UpdateControlState reports as an unavailable saved
            // input.
            InputDevices.SelectedItem = InputDevices.Items.OfType<SoundInputDevice>().FirstOrDefault(
                device => device.DeviceIdentifier == _settings.InputDeviceIdentifier);
            MicVolume.Value = _settings.MicVolume;
            MasterVolume.Value = _settings.MasterVolume;
            MicBass.Value = _settings.MicBass;
            MicMid.Value = _settings.MicMid;
            MicTreble.Value = _settings.MicTreble;
            MusicBass.Value = _settings.MusicBass;
            MusicMid.Value = _settings.MusicMid;
            MusicTreble.Value = _settings.MusicTreble;
            Reverb.Value = _settings.ReverbPercent;
            Echo.Value = _settings.EchoPercent;
            EchoDelay.Value = _settings.EchoMilliseconds;
            Compressor.IsChecked = _settings.CompressorEnabled;
            NoiseGate.IsChecked = _settings.GateEnabled;
            BypassEffects.IsChecked = _settings.EffectsBypassed;
            // Runs after every effect control is set, because preset matching reads the full
            // settings.
            UpdatePresetSelection();
            UpdateControlState();
        }
        finally
        {
            // Reset in finally so a throwing Normalize cannot leave every handler permanently
            // muted.
            _updating = false;
        }
    }

    public void SetDevices(
        IReadOnlyList<SoundInputDevice> inputs,
        IReadOnlyList<AudioDeviceOption> outputs,
        string? selectedOutputId)
    {
        _updating = true;
        try
        {
            // ItemsSource is replaced only when the lists differ element by element, so a refresh
            // that returns the same devices does not rebuild the combo.
            if (!InputDevices.Items.OfType<SoundInputDevice>().SequenceEqual(inputs))
            {
                InputDevices.ItemsSource = inputs;
            }

            // Selection is reapplied from the settings because replacing ItemsSource can drop the
            // previous selection.
            InputDevices.SelectedItem = InputDevices.Items.OfType<SoundInputDevice>().FirstOrDefault(
                device => device.DeviceIdentifier == _settings.InputDeviceIdentifier);

            if (!OutputDevices.Items.OfType<AudioDeviceOption>().SequenceEqual(outputs))
            {
                OutputDevices.ItemsSource = outputs;
            }

            // The output selection comes from the selectedOutputId argument rather than from the
            // settings; a null or unmatched id leaves nothing selected.
            OutputDevices.SelectedItem = OutputDevices.Items.OfType<AudioDeviceOption>().FirstOrDefault(
                device => device.DeviceIdentifier == selectedOutputId);
            UpdateControlState();
        }
        finally
        {
            _updating = false;
        }
    }

    public void SetMusicState(double volume, string key, string tempo, bool toneAvailable)
    {
        _updating = true;
        try
        {
            // NaN or infinity becomes 0, and other values are clamped, for example 130 becomes
            // 100.
            MusicVolume.Value = double.IsFinite(volume) ? Math.Clamp(volume, 0, 100) : 0;
            KeyValue.Text = key;
            TempoValue.Text = tempo;
            _toneAvailable = toneAvailable;
            UpdateControlState();
        }
        finally
        {
            _updating = false;
        }
    }

    public void SetMicrophoneState(bool running, string status, bool busy = false)
    {
        _micRunning = running;
        _busy = busy;
        MicrophoneStatus.Text = status;
        UpdateControlState();
        // A stopped mic also resets both meters to silence.
        if (!running) UpdateMeters(0, 0);
    }

    public void UpdateMeters(float inputPeak, float outputPeak)
    {
        SetMeter(InputMeter, InputMeterValue, inputPeak);
        SetMeter(OutputMeter, OutputMeterValue, outputPeak);
    }

    /// <summary>
    /// Converts a linear peak to dBFS and maps the range from -60 to 0 dBFS onto a meter value from
    /// 0 to 1. Example: peak 0.5 gives 20·log10(0.5) ≈ -6.02 dBFS, meter (−6.02+60)/60 ≈ 0.90,
    /// label "-6 dBFS". Peak 0 gives negative infinity, which the clamp turns into meter 0.
    /// </summary>
    private static void SetMeter(ProgressBar meter, TextBlock label, float peak)
    {
        var clamped = float.IsFinite(peak) ? Math.Clamp(peak, 0, 1) : 0;
        double dbfs = clamped <= 0 ? double.NegativeInfinity : 20 * Math.Log10(clamped);
        meter.Value = Math.Clamp((dbfs + 60) / 60.0, 0, 1);
        // Peaks at or below 0.001 (−60 dBFS) are labelled −∞, matching the empty meter.
        label.Text = clamped <= 0.001 ? "−∞ dBFS" : $"{dbfs:0} dBFS";
    }

    private void UpdateControlState()
    {
        // In external mixer mode the app does not handle the mic, so input selection, mic controls
        // and the toggle are disabled.
        bool external = _settings.RoutingMode == MicrophoneRoutingMode.ExternalMixer;
        bool hasInput = InputDevices.SelectedItem is SoundInputDevice;
        RoutingMode.IsEnabled = !_busy;
        InputSelectionPanel.IsEnabled = !_busy && !external;
        MicControlsPanel.IsEnabled = !external;
        MicEffectsPanel.IsEnabled = !_settings.EffectsBypassed;
        OutputDevices.IsEnabled = !_busy;
        RefreshDevicesButton.IsEnabled = !_busy;
        // A running mic keeps the toggle enabled so it can still be turned off; starting requires
        // not busy, not external and a selected input.
        MicToggleButton.IsEnabled = _micRunning || (!_busy && !external && hasInput);
        MicToggleButton.Content = _micRunning
            ? "MIC ON  ·  TURN OFF"
            : _busy
                ? "MIC  ·  PLEASE WAIT"
                : external
                    ? "MIC OFF  ·  EXTERNAL MIXER"
                    : "MIC OFF  ·  TURN ON";
        UpdateMicrophoneAppearance();
        System.Windows.Automation.AutomationProperties.SetName(MicToggleButton,
            _micRunning ? "Turn microphone off" : "Turn microphone on");

        RoutingAdvice.Text = _settings.RoutingMode switch
        {
            MicrophoneRoutingMode.MixerInput =>
                "Send only the mic channel from your mixer / interface into the computer. Do not return PC music into this input: that creates an audio loop.",
            MicrophoneRoutingMode.ExternalMixer =>
                "Your mixer handles the microphone directly. App mic monitoring and voice effects are unavailable in this setup; adjust the voice on your mixer.",
            _ => "Connect your microphone, choose its input and start at low volume. Turning the mic on sends your voice to the selected output."
        };
        // Checked in order: a selected input; otherwise no saved id (empty list or just
        // unselected); otherwise a saved id whose device is missing.
        InputDeviceHint.Text = hasInput
            ? "Input selected"
            : _settings.InputDeviceIdentifier is null
                ? InputDevices.Items.Count == 0
                    ? "No inputs found. Connect one, then refresh devices."
                    : "Select an input to enable MIC ON"
                : "Saved input is unavailable. Select a connected device.";
        if (!hasInput) InputDevices.Text = "Select an input";
        if (OutputDevices.SelectedIndex < 0) OutputDevices.Text = "Select an output";
        MusicEqPanel.IsEnabled = _toneAvailable;
        MusicEqStatus.Text = _toneAvailable
            ? "Tone controls affect the backing track only."
            : "Music EQ becomes available when the karaoke audio route is ready.";
    }

    /// <summary>
    /// Round-trips through SetSettings so the event carries the normalized settings and the
    /// controls show any adjusted values.
    /// </summary>
    private void PublishSettings(SoundStudioSettings settings)
    {
        SetSettings(settings);
        SettingsChanged?.Invoke(_settings);
    }

    private void SettingSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Each slider's Tag names the settings member it edits; an unknown tag republishes the
        // settings unchanged.
        if (_updating || sender is not Slider { Tag: string tag }) return;
        var value = e.NewValue;
        var updated = tag switch
        {
            "MicVolume" => _settings with { MicVolume = value },
            "MasterVolume" => _settings with { MasterVolume = value },
            "MicBass" => _settings with { MicBass = value },
            "MicMid" => _settings with { MicMid = value },
            "MicTreble" => _settings with { MicTreble = value },
            "MusicBass" => _settings with { MusicBass = value },
            "MusicMid" => _settings with { MusicMid = value },
            "MusicTreble" => _settings with { MusicTreble = value },
            "ReverbPercent" => _settings with { ReverbPercent = value },
            "EchoPercent" => _settings with { EchoPercent = value },
            "EchoMilliseconds" => _settings with { EchoMilliseconds = value },
            _ => _settings
        };
        PublishSettings(updated);
    }

    private void MusicVolume_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Music volume is not part of the settings record and is forwarded as a raw value.
        if (!_updating) MusicVolumeChanged?.Invoke(e.NewValue);
    }

    private void Routing_Changed(object sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 when the selection is cleared, which would cast to an undefined enum
        // value.
        if (!_updating && RoutingMode.SelectedIndex >= 0)
            PublishSettings(_settings with { RoutingMode = (MicrophoneRoutingMode)RoutingMode.SelectedIndex });
    }

    private void Input_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_updating)
            PublishSettings(_settings with { InputDeviceIdentifier = (InputDevices.SelectedItem as SoundInputDevice)?.DeviceIdentifier });
    }

    private void InputChannel_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_updating && InputChannel.SelectedIndex >= 0)
            PublishSettings(_settings with { InputChannel = (MicrophoneInputChannel)InputChannel.SelectedIndex });
    }

    private void Output_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The output is not stored here; the host reports the chosen output back through
        // SetDevices.
        if (!_updating && OutputDevices.SelectedItem is AudioDeviceOption device)
            OutputDeviceRequested?.Invoke(device.DeviceIdentifier);
    }

    private void Preset_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_updating && VocalPresets.SelectedIndex >= 0)
            PublishSettings(_settings.WithVocalPreset(PresetNames[VocalPresets.SelectedIndex]));
    }

    /// <summary>
    /// Applies the first preset to the current settings and publishes it.
    /// </summary>
    private void ResetVoice_Click(object sender, RoutedEventArgs e) =>
        PublishSettings(_settings.WithVocalPreset("Clean Voice"));

    private void EffectToggle_Changed(object sender, RoutedEventArgs e)
    {
        if (_updating || sender is not CheckBox { Tag: string tag } box) return;
        // An indeterminate checkbox (IsChecked null) counts as false.
        bool value = box.IsChecked == true;
        var updated = tag switch
        {
            "CompressorEnabled" => _settings with { CompressorEnabled = value },
            "GateEnabled" => _settings with { GateEnabled = value },
            "EffectsBypassed" => _settings with { EffectsBypassed = value },
            _ => _settings
        };
        PublishSettings(updated);
    }

    private void UpdatePresetSelection()
    {
        // Applies each preset to the current settings and picks the first one that leaves every
        // effect field unchanged; -1 means no preset matches and the combo shows "Custom voice".
        int match = Array.FindIndex(PresetNames, name => SameEffects(_settings, _settings.WithVocalPreset(name)));
        VocalPresets.SelectedIndex = match;
        if (match < 0) VocalPresets.Text = "Custom voice";
        PresetStatus.Text = _settings.EffectsBypassed
            ? "Effects bypassed · dry voice"
            : match < 0 ? "Custom voice · your own settings" : PresetNames[match] + " · adjust any control to make it yours";
    }

    /// <summary>
    /// Uses exact double equality and ignores volumes, routing and devices, so only effect values
    /// decide which preset matches.
    /// </summary>
    private static bool SameEffects(SoundStudioSettings first, SoundStudioSettings second) =>
        first.MicBass == second.MicBass && first.MicMid == second.MicMid &&
        first.MicTreble == second.MicTreble && first.ReverbPercent == second.ReverbPercent &&
        first.EchoPercent == second.EchoPercent && first.EchoMilliseconds == second.EchoMilliseconds &&
        first.CompressorEnabled == second.CompressorEnabled && first.GateEnabled == second.GateEnabled &&
        first.EffectsBypassed == second.EffectsBypassed;

    private void MicToggle_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks while the button is disabled or while a start is still pending.
        if (!MicToggleButton.IsEnabled || (_busy && !_micRunning)) return;
        bool start = !_micRunning;
        // The busy flag and status text go up before the request, so the button shows the wait
        // state at once; it stays busy until the host calls SetMicrophoneState.
        _busy = true;
        MicrophoneStatus.Text = start ? "Opening microphone…" : "Turning microphone off…";
        UpdateControlState();
        MicMonitoringRequested?.Invoke(start);
    }

    private void RefreshDevices_Click(object sender, RoutedEventArgs e) => RefreshDevicesRequested?.Invoke();

    private void CloseStudio_Click(object sender, RoutedEventArgs e) => Close();
}
