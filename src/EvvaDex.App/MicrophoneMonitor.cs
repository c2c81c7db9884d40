using NAudio.CoreAudioApi;
using NAudio.Effects;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace EvvaDex.App;

/// <summary>
/// Sound Studio's live microphone: captures the chosen input (all channels mixed, or the left or
/// right one), runs it through the voice chain (gate, EQ, compressor, echo, reverb, mic volume)
/// and plays it on the chosen output, with peak meters before and after the chain.
/// </summary>
public sealed class MicrophoneMonitor : IDisposable
{
    /// <summary>
    /// Start and stop are serialised by this semaphore; Dispose does not take it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Route? _route;
    private bool _disposed;

    public event Action<string>? Faulted;

    public bool IsRunning => Volatile.Read(ref _route) is not null;

    public float InputPeak => Volatile.Read(ref _route)?.InputPeak ?? 0;

    public float OutputPeak => Volatile.Read(ref _route)?.OutputPeak ?? 0;

    public static IReadOnlyList<SoundInputDevice> EnumerateInputs()
    {
        using var enumerator = new MMDeviceEnumerator();
        using var devices = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
        return devices.Select(device =>
        {
            using (device)
                return new SoundInputDevice(device.ID, device.FriendlyName);
        }).ToArray();
    }

    public async Task StartAsync(string input, string? output, SoundStudioSettings settings)
    {
        // In external mixer mode starting throws and no route is opened.
        if (settings.RoutingMode == MicrophoneRoutingMode.ExternalMixer)
            throw new InvalidOperationException("The external mixer handles the microphone.");
        await _gate.WaitAsync();
        try
        {
            // Any running route is closed before a new one opens, so at most one route is live.
            await StopRouteAsync();
            var route = await Task.Run(() => new Route(this, input, output, settings.Normalize()));
            // Shut down while opening: the microphone must not stay live.
            if (_disposed)
                route.Dispose();
            else
                Volatile.Write(ref _route, route);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task StopAsync()
    {
        await _gate.WaitAsync();
        try
        {
            await StopRouteAsync();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Settings are only posted here; the audio thread applies them before its next block. This
    /// does nothing when no route is running.
    /// </summary>
    public void ApplySettings(SoundStudioSettings settings) => Volatile.Read(ref _route)?.Post(settings.Normalize());

    public void Dispose()
    {
        // The flag is set before the route is taken, so a StartAsync still opening sees it and
        // disposes the new route.
        _disposed = true;
        Interlocked.Exchange(ref _route, null)?.Dispose();
    }

    /// <summary>
    /// The exchange makes each route disposed once across stop, dispose and fault. Disposal runs on
    /// the thread pool.
    /// </summary>
    private Task StopRouteAsync() => Interlocked.Exchange(ref _route, null) is { } route
        ? Task.Run(route.Dispose)
        : Task.CompletedTask;

    private void Fault(Route route, Exception exception)
    {
        // Only the current route may fault. A stale or already stopped route is ignored, so
        // Faulted fires at most once per route.
        if (Interlocked.CompareExchange(ref _route, null, route) != route)
            return;
        // The stop is reported on the audio thread, which the route's disposal waits for.
        _ = Task.Run(route.Dispose);
        // Faulted is raised on the audio thread, not the UI thread.
        Faulted?.Invoke(exception.Message);
    }

    /// <summary>One open input-to-output path and its voice chain.</summary>
    private sealed class Route : IDisposable
    {
        private const int OutputLatencyMilliseconds = 40;
        private const int CaptureBufferMilliseconds = 20;

        private readonly MicrophoneMonitor _owner;
        private readonly MMDeviceEnumerator _enumerator = new();
        private readonly MMDevice? _inputDevice;
        private readonly MMDevice? _outputDevice;
        private readonly WasapiPlayer? _player;
        private readonly WasapiRecorder? _recorder;
        private readonly BufferedWaveProvider? _captured;
        private readonly GateEffect _noiseGate = new() { ThresholdDb = -45 };
        private readonly Equalizer _equalizer = new([
            EqualizerBand.LowShelf(120, 0),
            EqualizerBand.Peaking(1000, 0.9f, 0),
            EqualizerBand.HighShelf(6000, 0)]);
        private readonly CompressorEffect _compressor = new() { ThresholdDb = -18, Ratio = 3, MakeUpGainDb = 3 };
        private readonly DelayEffect _echo = new() { Feedback = 0.35f };
        private readonly ReverbEffect _reverb = new() { RoomSize = 0.6f };
        private readonly GainEffect _volume = new();
        private SoundStudioSettings? _pending;
        private float _inputPeak;
        private float _outputPeak;

        public Route(MicrophoneMonitor owner, string input, string? output, SoundStudioSettings settings)
        {
            _owner = owner;
            try
            {
                _outputDevice = string.IsNullOrWhiteSpace(output)
                    ? _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
                    : _enumerator.GetDevice(output);
                _inputDevice = _enumerator.GetDevice(input);
                _player = new WasapiPlayerBuilder()
                    .WithDevice(_outputDevice)
                    .WithSharedMode()
                    .WithEventSync()
                    .WithLatency(OutputLatencyMilliseconds)
                    .WithCategory(AudioStreamCategory.Media)
                    .WithMmcssThreadPriority("Pro Audio")
                    .Build();

                // Capture at the output's rate: the shared-mode capture engine converts, the player never does.
                var format = WaveFormat.CreateIeeeFloatWaveFormat(_player.DeviceMixFormat.SampleRate, 2);
                _recorder = new WasapiRecorderBuilder()
                    .WithDevice(_inputDevice)
                    .WithSharedMode()
                    .WithEventSync()
                    .WithBufferLength(CaptureBufferMilliseconds)
                    .WithFormat(format)
                    .WithMmcssThreadPriority("Pro Audio")
                    .Build();
                // ReadFully pads with silence when capture lags, so the player keeps reading.
                // Capture beyond 150 ms is dropped instead of throwing.
                _captured = new BufferedWaveProvider(format, TimeSpan.FromMilliseconds(150))
                {
                    ReadFully = true,
                    DiscardOnBufferOverflow = true
                };

                var voice = new StereoToMonoSampleProvider(new WaveToSampleProvider(_captured))
                {
                    LeftVolume = settings.InputChannel switch { MicrophoneInputChannel.Left => 1f, MicrophoneInputChannel.Right => 0f, _ => 0.5f },
                    RightVolume = settings.InputChannel switch { MicrophoneInputChannel.Left => 0f, MicrophoneInputChannel.Right => 1f, _ => 0.5f }
                };
                // The meter reports every SampleRate / 50 samples, that is every 20 ms; at 48000
                // Hz that is 960 samples.
                var inputMeter = new MeteringSampleProvider(voice, format.SampleRate / 50);
                inputMeter.StreamVolume += (_, e) => Volatile.Write(ref _inputPeak, e.MaxSampleValues?.Max() ?? 0);
                var chain = new EffectChain(inputMeter)
                    .Add(_noiseGate)
                    .Add(_equalizer)
                    .Add(_compressor)
                    .Add(_echo)
                    .Add(_reverb)
                    .Add(_volume);
                // SettingsStep applies pending settings before each pull through the chain. The
                // output meter therefore measures after mic volume.
                var outputMeter = new MeteringSampleProvider(new SettingsStep(chain, ApplyPending), format.SampleRate / 50);
                outputMeter.StreamVolume += (_, e) => Volatile.Write(ref _outputPeak, e.MaxSampleValues?.Max() ?? 0);
                // The initial settings are applied now, so the chain is configured before the
                // first block.
                Post(settings);
                ApplyPending();

                _player.Init(new SampleToWaveProvider(new MonoToStereoSampleProvider(outputMeter)));
                _recorder.DataAvailable += Captured;
                _recorder.RecordingStopped += Stopped;
                _player.PlaybackStopped += Stopped;
                _recorder.StartRecording();
                _player.Play();
            }
            catch
            {
                // A partly built route is released on failure; Dispose checks each device and
                // client for null.
                Dispose();
                throw;
            }
        }

        public float InputPeak => Volatile.Read(ref _inputPeak);

        public float OutputPeak => Volatile.Read(ref _outputPeak);

        public void Post(SoundStudioSettings settings) => Volatile.Write(ref _pending, settings);

        public void Dispose()
        {
            // Handlers are detached first, so stopping the devices reports no fault for this
            // route.
            if (_recorder is not null)
            {
                _recorder.DataAvailable -= Captured;
                _recorder.RecordingStopped -= Stopped;
                _recorder.Dispose();
            }
            if (_player is not null)
            {
                _player.PlaybackStopped -= Stopped;
                _player.Dispose();
            }
            _inputDevice?.Dispose();
            _outputDevice?.Dispose();
            _enumerator.Dispose();
        }

        private void Captured(ReadOnlySpan<byte> buffer, AudioClientBufferFlags flags, long devicePosition, long qpcPosition)
        {
            // WASAPI marks packets whose data is to be treated as silence, so zeros of the same
            // length are buffered instead.
            if ((flags & AudioClientBufferFlags.Silent) != 0)
                buffer = new byte[buffer.Length];
            _captured!.AddSamples(buffer);
        }

        private void Stopped(object? sender, StoppedEventArgs e)
        {
            if (e.Exception is { } exception)
                _owner.Fault(this, exception);
        }

        // Runs on the audio thread before each block, so the effects never change mid-block.
        private void ApplyPending()
        {
            // Only the latest posted settings are applied; several posts between blocks collapse
            // to the last.
            if (Interlocked.Exchange(ref _pending, null) is not { } settings)
                return;
            var bypass = settings.EffectsBypassed;
            _noiseGate.Bypass = bypass || !settings.GateEnabled;
            _equalizer.Bands[0].GainDb = (float)settings.MicBass;
            _equalizer.Bands[1].GainDb = (float)settings.MicMid;
            _equalizer.Bands[2].GainDb = (float)settings.MicTreble;
            _equalizer.Update();
            _equalizer.Bypass = bypass;
            _compressor.Bypass = bypass || !settings.CompressorEnabled;
            _echo.DelayMs = (float)settings.EchoMilliseconds;
            // A percent becomes a 0 to 1 mix, so 35 gives 0.35.
            _echo.Mix = (float)(settings.EchoPercent / 100);
            // Zero or a negative percent bypasses the effect entirely.
            _echo.Bypass = bypass || settings.EchoPercent <= 0;
            _reverb.Mix = (float)(settings.ReverbPercent / 100);
            _reverb.Bypass = bypass || settings.ReverbPercent <= 0;
            // Mic volume 50 is unity gain; the studio master scales the voice as it does the music.
            _volume.LinearGain = (float)(settings.MicVolume / 50 * settings.MasterVolume / 100);
        }
    }

    /// <summary>
    /// The player pulls this before the chain, so beforeRead runs once per block on the audio
    /// thread.
    /// </summary>
    private sealed class SettingsStep(ISampleProvider source, Action beforeRead) : ISampleProvider
    {
        public WaveFormat WaveFormat => source.WaveFormat;

        public int Read(Span<float> buffer)
        {
            beforeRead();
            return source.Read(buffer);
        }
    }
}
