/*
 * Routes libVLC's decoded 16-bit stereo 48 kHz PCM through a pitch effect, a tone stage and a
 * master volume into a WASAPI player, so key and tone can change during playback. libVLC callbacks
 * run on its audio thread: they copy samples into a five-second buffer, record the wanted play,
 * pause or flush state in volatile flags, and queue one coalesced reconcile command. A single
 * background loop reads an unbounded channel and is where WASAPI players are created, switched,
 * started, paused and disposed, so device and state changes happen in order. A seek raises a flush
 * version, and the render path outputs silence until the loop has rebuilt the player and marked
 * that version complete. Dispose queues a shutdown and waits for the loop to release the device.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using LibVLCSharp.Shared;
using NAudio.CoreAudioApi;
using NAudio.Effects;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace EvvaDex.App;

internal sealed class KaraokePitchAudioOutput : IDisposable
{
    /// <summary>
    /// Must match the "S16N" format given to SetAudioFormat and the buffer's WaveFormat; 48000 Hz,
    /// 2 channels and 16 bits give a BlockAlign of 4 bytes per sample frame.
    /// </summary>
    private const int SampleRate = 48000;
    private const int ChannelCount = 2;
    private const int BitsPerSample = 16;
    /// <summary>
    /// Requested WASAPI buffer latency; GetOutputLatency also returns it when there is no player or
    /// the player's latency cannot be read.
    /// </summary>
    private const int DesiredOutputLatencyMilliseconds = 60;

    /// <summary>
    /// Hand-off buffer between libVLC's play callback, which writes, and the WASAPI render pull,
    /// which reads; every access here takes _decodedAudioGate.
    /// </summary>
    private readonly BufferedWaveProvider _decodedAudio;
    private readonly PitchShiftEffect _pitchEffect;
    private readonly ParameterDispatchQueue _parameterQueue;
    private readonly MusicToneSampleProvider _musicTone;
    private readonly VolumeSampleProvider _masterVolume;
    private readonly IWaveProvider _waveOutput;
    private readonly MediaPlayer.LibVLCAudioPlayCb _playCallback;
    private readonly MediaPlayer.LibVLCAudioPauseCb _pauseCallback;
    private readonly MediaPlayer.LibVLCAudioResumeCb _resumeCallback;
    private readonly MediaPlayer.LibVLCAudioFlushCb _flushCallback;
    private readonly MediaPlayer.LibVLCAudioDrainCb _drainCallback;
    private readonly MediaPlayer.LibVLCVolumeCb _volumeCallback;
    /// <summary>
    /// Many writers (libVLC callbacks, device switch calls, Dispose) and one reader, the output
    /// control loop.
    /// </summary>
    private readonly Channel<OutputControlCommand> _outputCommands;
    private readonly Task _outputControlTask;
    /// <summary>
    /// _outputGate guards _output. _decodedAudioGate guards the decoded buffer and is held for a
    /// whole render read. RecommendedDrainDelay takes _outputGate before _decodedAudioGate.
    /// </summary>
    private readonly object _outputGate = new();
    private readonly object _decodedAudioGate = new();

    /// <summary>
    /// Replaced only by the output loop, through DetachCurrentOutput and InstallCurrentOutput.
    /// </summary>
    private OutputInstance? _output;
    private MMDeviceEnumerator? _deviceEnumerator;
    /// <summary>
    /// Identifier of the last successful open (null means default); a flush rebuild reopens on it.
    /// </summary>
    private string? _preferredDeviceIdentifier;
    private string? _deviceWarning;
    private string? _callbackFailure;
    /// <summary>
    /// Flush handshake: FlushAudio increments the requested version and ResetOutputForFlush copies
    /// it into the completed version once a new player is installed. While the two differ, the
    /// render path outputs silence and PlayAudio drops samples captured under an older version.
    /// </summary>
    private long _flushRequestedVersion;
    private long _flushCompletedVersion;
    /// <summary>
    /// Lets Faulted be raised at most once.
    /// </summary>
    private int _faultWasSignaled;
    private int _resetPitchStateRequested;
    /// <summary>
    /// Set while a ReconcileOutputCommand is queued, so a burst of callbacks enqueues only one.
    /// </summary>
    private int _reconcileCommandQueued;
    /// <summary>
    /// Set by RequestIdle and consumed by the next reconcile.
    /// </summary>
    private int _idleRequested;
    private int _shouldBePlaying;
    private int _disposed;

    public KaraokePitchAudioOutput(MediaPlayer mediaPlayer, string? deviceIdentifier)
    {
        ArgumentNullException.ThrowIfNull(mediaPlayer);

        // Keep a large audio-thread cushion.
        _decodedAudio = CreateDecodedAudioBuffer();

        _pitchEffect = new PitchShiftEffect
        {
            Mix = 1.0f,
            Bypass = false
        };
        // PreparePitchProcessingBlock drains this queue at the start of each render block, and
        // Dispose detaches the effect from it.
        _parameterQueue = new ParameterDispatchQueue(BitsPerSample);
        _parameterQueue.Attach(_pitchEffect);
        // Chain: decoded buffer, pitch effect, tone, flush gate with parameter dispatch, master
        // volume, then a 16-bit wave provider that WASAPI pulls.
        var pitchProvider = new EffectSampleProvider(_decodedAudio.ToSampleProvider(), _pitchEffect);
        _musicTone = new MusicToneSampleProvider(pitchProvider);
        ISampleProvider dispatchedTone = new ParameterDispatchingSampleProvider(
            _musicTone,
            PreparePitchProcessingBlock,
            _decodedAudioGate,
            () => Volatile.Read(ref _flushRequestedVersion) == Volatile.Read(ref _flushCompletedVersion));
        // Starts silent until SetVolume is called.
        _masterVolume = new VolumeSampleProvider(dispatchedTone) { Volume = 0F };
        _waveOutput = _masterVolume.ToWaveProvider16();

        // Keep libVLC callback delegates alive for the native player lifetime.
        _playCallback = PlayAudio;
        _pauseCallback = PauseAudio;
        _resumeCallback = ResumeAudio;
        _flushCallback = FlushAudio;
        _drainCallback = DrainAudio;
        // libVLC volume changes are ignored; the audible level comes from SetVolume.
        _volumeCallback = static (_, _, _) => { };
        // The single reader is the output loop. Disabling synchronous continuations keeps a
        // writer, such as a libVLC callback, from running loop code inline.
        _outputCommands = Channel.CreateUnbounded<OutputControlCommand>(
            new UnboundedChannelOptions
            {
                SingleReader = true,
                SingleWriter = false,
                AllowSynchronousContinuations = false
            });
        // Started before the device is opened because TrySetOutputDevice below waits for this loop
        // to handle the switch.
        _outputControlTask = Task.Run(RunOutputControlLoopAsync);

        try
        {
            // A false result with an output installed means the default device was used instead;
            // construction fails only when no output exists at all.
            if (!TrySetOutputDevice(deviceIdentifier, out var warning))
            {
                if (!HasOutput)
                {
                    throw new InvalidOperationException(
                        warning ?? "The karaoke pitch output could not be opened.");
                }
            }

            DeviceWarning = warning;

            // libVLC then delivers the same byte layout as the buffer, so PlayAudio copies bytes
            // without conversion.
            mediaPlayer.SetAudioFormat("S16N", SampleRate, ChannelCount);
            mediaPlayer.SetAudioCallbacks(
                _playCallback,
                _pauseCallback,
                _resumeCallback,
                _flushCallback,
                _drainCallback);
            mediaPlayer.SetVolumeCallback(_volumeCallback);
        }
        catch
        {
            // Dispose stops the loop, which releases any opened output, before the exception
            // propagates.
            Dispose();
            throw;
        }
    }

    public string? DeviceWarning
    {
        get => Volatile.Read(ref _deviceWarning);
        private set => Volatile.Write(ref _deviceWarning, value);
    }

    public event Action<string>? Faulted;

    /// <summary>
    /// Five seconds at 48000 frames of 4 bytes is 960000 bytes. ReadFully pads short reads with
    /// silence so WASAPI never sees an end of stream. With overflow discarding off, AddSamples
    /// beyond capacity throws, and PlayAudio reports that as a fault.
    /// </summary>
    internal static BufferedWaveProvider CreateDecodedAudioBuffer()
        => new(new WaveFormat(SampleRate, BitsPerSample, ChannelCount), TimeSpan.FromSeconds(5))
        {
            ReadFully = true,
            DiscardOnBufferOverflow = false
        };

    public void SetVolume(double volumePercent)
    {
        // This finite normalized value is the audible level used by WASAPI.
        _masterVolume.Volume = NormalizeVolume(volumePercent);
    }

    public void SetTone(double bassDb, double midDb, double trebleDb)
        => _musicTone.SetTone(bassDb, midDb, trebleDb);

    /// <summary>
    /// Non-finite input gives 0; otherwise the value is clamped to 0..100 and scaled, e.g. 150
    /// gives 1.0, 37.5 gives 0.375 and -5 gives 0.
    /// </summary>
    internal static float NormalizeVolume(double volumePercent)
    {
        if (!double.IsFinite(volumePercent))
        {
            return 0F;
        }

        return (float)(Math.Clamp(volumePercent, 0D, 100D) / 100D);
    }

    /// <summary>
    /// Converts the effect's latency in samples to time, e.g. 2400 / 48000 = 50 ms.
    /// </summary>
    public TimeSpan PitchProcessingLatency
        => TimeSpan.FromSeconds(_pitchEffect.LatencySamples / (double)SampleRate);

    /// <summary>
    /// Uses the player's average latency, or 60 ms when no player is installed.
    /// </summary>
    public TimeSpan EstimatedTotalLatency
    {
        get
        {
            lock (_outputGate)
            {
                return PitchProcessingLatency + GetOutputLatency(_output, current: false);
            }
        }
    }

    // End-to-end lag, not effect latency alone.
    public TimeSpan AudibleLag => EstimatedTotalLatency;

    // Drain cannot finish until data already accepted by VLC is rendered. Include
    // the internal pitch buffer and WASAPI's current latency, plus UI/callback
    // scheduling slack.
    public TimeSpan RecommendedDrainDelay
    {
        get
        {
            lock (_outputGate)
            lock (_decodedAudioGate)
            {
                var latency = _decodedAudio.BufferedDuration +
                              PitchProcessingLatency +
                              GetOutputLatency(_output, current: true) +
                              TimeSpan.FromMilliseconds(20);
                // Clamped to 20 ms through 6 s; e.g. 1 s buffered + 50 ms pitch + 60 ms WASAPI +
                // 20 ms slack gives 1130 ms.
                return TimeSpan.FromMilliseconds(Math.Clamp(latency.TotalMilliseconds, 20D, 6000D));
            }
        }
    }

    public string? ActiveDeviceIdentifier
    {
        get
        {
            lock (_outputGate)
            {
                // Null while no output is installed, for example during a flush rebuild.
                return _output?.Player.DeviceId;
            }
        }
    }

    private bool HasOutput
    {
        get
        {
            lock (_outputGate)
            {
                return _output is not null;
            }
        }
    }

    public void SetPitchSemitones(float semitones)
    {
        // Non-finite values become 0 semitones before clamping to the karaoke key range.
        if (!float.IsFinite(semitones))
        {
            semitones = 0F;
        }

        _pitchEffect.PitchSemitones = Math.Clamp(semitones, KaraokePlaybackSettings.MinimumKeySemitones, KaraokePlaybackSettings.MaximumKeySemitones);
    }

    /// <summary>
    /// Beyond pausing, the next reconcile clears buffered audio and requests a pitch reset if
    /// playback is still not wanted by then.
    /// </summary>
    public void RequestIdle()
    {
        if (IsDisposed)
        {
            return;
        }

        Volatile.Write(ref _shouldBePlaying, 0);
        Interlocked.Exchange(ref _idleRequested, 1);
        RequestOutputReconciliation();
    }

    // Synchronous compatibility surface. Prefer SetOutputDeviceAsync from UI/playback
    // contexts so WASAPI initialization never executes on the calling thread.
    public bool TrySetOutputDevice(string? deviceIdentifier, out string? warning)
    {
        if (!TryQueueOutputDeviceSwitch(deviceIdentifier, out var completion, out warning))
        {
            return false;
        }

        try
        {
            // Blocks the caller until the output loop has handled the switch command.
            var result = completion.GetAwaiter().GetResult();
            warning = result.Warning;
            DeviceWarning = warning;
            return result.UsedRequestedDevice;
        }
        catch (Exception exception)
        {
            warning = "Windows audio could not be opened for Key control: " + exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Non-blocking form of TrySetOutputDevice; failures come back as a warning instead of being
    /// thrown, and DeviceWarning is updated only when the loop returns a result.
    /// </summary>
    public async Task<(bool UsedRequestedDevice, string? Warning)> SetOutputDeviceAsync(string? deviceIdentifier)
    {
        if (!TryQueueOutputDeviceSwitch(
                deviceIdentifier,
                out var completion,
                out var warning))
        {
            return (false, warning);
        }

        try
        {
            var result = await completion.ConfigureAwait(false);
            DeviceWarning = result.Warning;
            return (result.UsedRequestedDevice, result.Warning);
        }
        catch (Exception exception)
        {
            return (false, "Windows audio could not be opened for Key control: " + exception.Message);
        }
    }

    /// <summary>
    /// On success the switch is queued, and completion finishes when the loop processes it, or with
    /// a closed result if the loop shuts down first. TryWrite fails once the writer is completed by
    /// Dispose or a loop failure.
    /// </summary>
    private bool TryQueueOutputDeviceSwitch(
        string? deviceIdentifier,
        out Task<DeviceSwitchResult> completion,
        out string? warning)
    {
        warning = null;

        if (IsDisposed)
        {
            // A completed task keeps the out parameter non-null for callers.
            completion = Task.FromResult<DeviceSwitchResult>(default);
            warning = "The karaoke pitch output is already closed.";
            return false;
        }

        // Asynchronous continuations keep awaiting callers from resuming on the output loop inside
        // TrySetResult.
        var source = new TaskCompletionSource<DeviceSwitchResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        completion = source.Task;
        if (_outputCommands.Writer.TryWrite(
                new SwitchOutputCommand(deviceIdentifier, source)))
        {
            return true;
        }

        warning = "The karaoke pitch output controller is unavailable.";
        return false;
    }

    /// <summary>
    /// Handles commands one at a time in queue order. A reconcile clears its queued flag before
    /// running, so callbacks during it can queue another.
    /// </summary>
    private async Task RunOutputControlLoopAsync()
    {
        try
        {
            while (await _outputCommands.Reader.WaitToReadAsync().ConfigureAwait(false))
            {
                while (_outputCommands.Reader.TryRead(out var command))
                {
                    switch (command)
                    {
                        case ReconcileOutputCommand:
                            Interlocked.Exchange(ref _reconcileCommandQueued, 0);
                            if (!IsDisposed)
                            {
                                ReconcileOutputState();
                            }
                            break;

                        case SwitchOutputCommand switchCommand:
                            ProcessOutputDeviceSwitch(switchCommand);
                            break;

                        // Leaves the loop; the finally block still releases the output and answers
                        // queued switches.
                        case ShutdownOutputCommand:
                            return;
                    }
                }
            }
        }
        catch (Exception exception)
        {
            // Completing the writer with the error makes later TryWrite calls fail, so no further
            // commands are accepted.
            _outputCommands.Writer.TryComplete(exception);
            if (!IsDisposed)
            {
                SignalFault(exception);
            }
        }
        finally
        {
            // Runs on every exit path, so the player and device enumerator are released by the
            // same loop that created them.
            StopAndDisposeOutput(DetachCurrentOutput());
            try { _deviceEnumerator?.Dispose(); } catch { }
            _deviceEnumerator = null;
            // Answers switch commands still queued after shutdown so no awaiting caller waits
            // forever.
            CompletePendingDeviceSwitches();
        }
    }

    /// <summary>
    /// Opens the replacement before detaching the current output, so a failed open leaves the
    /// existing player running.
    /// </summary>
    private void ProcessOutputDeviceSwitch(SwitchOutputCommand command)
    {
        OutputInstance? replacementOutput = null;
        var result = new DeviceSwitchResult(
            false,
            "The karaoke pitch output device change did not complete.");

        try
        {
            if (IsDisposed)
            {
                result = new DeviceSwitchResult(false, "The karaoke pitch output is already closed.");
                return;
            }

            if (!TryCreatePreferredOutput(
                    command.DeviceIdentifier,
                    out replacementOutput,
                    out var usedRequestedDevice,
                    out var warning))
            {
                result = new DeviceSwitchResult(false, warning);
                return;
            }

            // Dispose may have begun while WASAPI was opening; the finally block then disposes the
            // unused replacement.
            if (IsDisposed)
            {
                result = new DeviceSwitchResult(false, "The karaoke pitch output is already closed.");
                return;
            }

            StopAndDisposeOutput(DetachCurrentOutput());
            _preferredDeviceIdentifier = replacementOutput.RequestedDeviceIdentifier;
            InstallCurrentOutput(replacementOutput);
            // Cleared so the finally block does not dispose the output just installed.
            replacementOutput = null;
            DeviceWarning = warning;
            // Applies the current play or pause state to the new player at once.
            ReconcileOutputState();
            result = new DeviceSwitchResult(usedRequestedDevice, warning);
        }
        catch (Exception exception)
        {
            var error = "Windows audio could not be changed for Key control: " + exception.Message;
            if (!IsDisposed)
            {
                SignalFault(exception);
            }
            result = new DeviceSwitchResult(false, error);
        }
        finally
        {
            StopAndDisposeOutput(replacementOutput);
            command.Completion.TrySetResult(result);
        }
    }

    // Runs only on the output actor after all prior VLC callback commands have
    // been consumed. WASAPI drop/start and desired playback state therefore have
    // one serial writer and cannot interleave.
    private void ReconcileOutputState()
    {
        var targetFlushVersion = Volatile.Read(ref _flushRequestedVersion);
        // A pending flush comes first: the output is rebuilt, and ResetOutputForFlush applies the
        // play state only afterwards.
        if (targetFlushVersion != Volatile.Read(ref _flushCompletedVersion))
        {
            ResetOutputForFlush(targetFlushVersion);
            return;
        }

        var output = GetCurrentOutput();
        if (output is null)
        {
            return;
        }

        try
        {
            var shouldPlay = Volatile.Read(ref _shouldBePlaying) != 0;
            // The idle request is consumed even while playing, so a later pause does not clear
            // audio for an old request.
            var idle = Interlocked.Exchange(ref _idleRequested, 0) != 0;
            if (shouldPlay)
            {
                if (output.Player.PlaybackState != PlaybackState.Playing)
                {
                    output.Player.Play();
                }
            }
            else
            {
                if (output.Player.PlaybackState == PlaybackState.Playing)
                {
                    output.Player.Pause();
                }

                if (idle)
                {
                    ClearDecodedAudioAndResetPitch();
                }
            }
        }
        catch (Exception exception)
        {
            // Errors from an output that has already been replaced are ignored.
            if (IsCurrentOutput(output))
            {
                SignalFault(exception);
            }
        }
    }

    /// <summary>
    /// Discards the whole player so audio already handed to the device from before the seek is
    /// dropped, then opens a new one on the preferred device.
    /// </summary>
    private void ResetOutputForFlush(long flushTarget)
    {
        StopAndDisposeOutput(DetachCurrentOutput());
        if (IsDisposed)
        {
            return;
        }

        if (!TryCreatePreferredOutput(
                _preferredDeviceIdentifier,
                out var replacementOutput,
                out _,
                out var warning))
        {
            // The completed version is not advanced here, so the render path stays silent and the
            // next reconcile retries the rebuild.
            SignalFault(new InvalidOperationException(
                warning ?? "The karaoke audio output could not be reset after seeking."));
            return;
        }

        _preferredDeviceIdentifier = replacementOutput.RequestedDeviceIdentifier;
        InstallCurrentOutput(replacementOutput);
        DeviceWarning = warning;
        // Marking the version done reopens the render path and lets PlayAudio calls captured at
        // this version add samples.
        Volatile.Write(ref _flushCompletedVersion, flushTarget);
        // E.g. target 3 is completed while FlushAudio has raised the request to 4; the versions
        // still differ, so the queued reconcile rebuilds again.
        if (flushTarget != Volatile.Read(ref _flushRequestedVersion))
        {
            // Another seek arrived while WASAPI was resetting; immediately drop
            // this replacement and repeat for the newer target.
            RequestOutputReconciliation();
            return;
        }

        ReconcileOutputState();
    }

    /// <summary>
    /// Tries the requested device, then Windows default if a non-blank identifier failed;
    /// usedRequestedDevice turns false once the named device fails. A blank identifier that fails
    /// gives a plain open error.
    /// </summary>
    private bool TryCreatePreferredOutput(
        string? deviceIdentifier,
        out OutputInstance? output,
        out bool usedRequestedDevice,
        out string? warning)
    {
        output = null;
        usedRequestedDevice = true;
        warning = null;

        try
        {
            output = CreateOutput(deviceIdentifier);
            return true;
        }
        catch (Exception requestedDeviceException) when (!string.IsNullOrWhiteSpace(deviceIdentifier))
        {
            usedRequestedDevice = false;
            warning = "The selected output could not be opened for Key control, so Windows default is being used: " +
                      requestedDeviceException.Message;
            try
            {
                output = CreateOutput(null);
                return true;
            }
            catch (Exception defaultDeviceException)
            {
                warning = "The selected output and Windows default could not be opened for Key control: " +
                          defaultDeviceException.Message;
                return false;
            }
        }
        catch (Exception exception)
        {
            warning = "Windows audio could not be opened for Key control: " + exception.Message;
            return false;
        }
    }

    private OutputInstance CreateOutput(string? deviceIdentifier)
    {
        // Created lazily on the output loop and disposed when the loop ends.
        _deviceEnumerator ??= new MMDeviceEnumerator();
        // A blank identifier selects the default multimedia render endpoint.
        MMDevice? device = string.IsNullOrWhiteSpace(deviceIdentifier)
            ? _deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
            : _deviceEnumerator.GetDevice(deviceIdentifier);

        WasapiPlayer? player = null;
        try
        {
            player = new WasapiPlayerBuilder()
                .WithDevice(device)
                .WithSharedMode()
                .WithEventSync()
                .WithLatency(DesiredOutputLatencyMilliseconds)
                .WithLowLatency(false)
                .WithCategory(AudioStreamCategory.Media)
                .WithMmcssThreadPriority("Pro Audio")
                .Build();
            // Every player pulls from the same _waveOutput chain; device volume stays at full and
            // the level comes from _masterVolume.
            player.Init(_waveOutput);
            player.Volume = 1F;

            var output = new OutputInstance(player, device, deviceIdentifier);
            // The handler captures its own OutputInstance so events from a replaced player can be
            // told apart; it is stored so StopAndDisposeOutput can unsubscribe it.
            EventHandler<StoppedEventArgs> playbackStoppedHandler = (_, args) =>
                Output_PlaybackStopped(output, args);
            output.PlaybackStoppedHandler = playbackStoppedHandler;
            player.PlaybackStopped += playbackStoppedHandler;
            return output;
        }
        catch
        {
            // Released here because no OutputInstance owns the player and device yet.
            try { player?.Dispose(); } catch { }
            device.Dispose();
            throw;
        }
    }

    private void Output_PlaybackStopped(OutputInstance source, StoppedEventArgs args)
    {
        // Only an unexpected stop with an error faults; clean stops, stops during disposal, stops
        // begun by StopAndDisposeOutput and events from replaced players are ignored.
        if (args.Exception is null ||
            IsDisposed ||
            Volatile.Read(ref source.ExpectedStop) != 0 ||
            !IsCurrentOutput(source))
        {
            return;
        }

        SignalFault(args.Exception);
    }

    /// <summary>
    /// Runs on libVLC's audio thread: marks playback wanted, queues a reconcile, copies the native
    /// PCM into a pooled array and appends it to the buffer.
    /// </summary>
    private void PlayAudio(nint _, nint samples, uint sampleCount, long __)
    {
        if (IsDisposed || samples == nint.Zero || sampleCount == 0)
        {
            return;
        }

        Volatile.Write(ref _shouldBePlaying, 1);
        RequestOutputReconciliation();

        // Taken before the copy; if a flush happens meanwhile, these samples belong to the old
        // position and are dropped under the lock.
        var flushVersion = Volatile.Read(ref _flushRequestedVersion);
        byte[]? buffer = null;
        try
        {
            // sampleCount counts frames: e.g. 1024 frames times BlockAlign 4 gives 4096 bytes. The
            // checked conversion throws on overflow, which becomes a fault.
            var byteCount = checked((int)sampleCount * _decodedAudio.WaveFormat.BlockAlign);
            // Rent can return a larger array; only byteCount bytes are copied and added.
            buffer = ArrayPool<byte>.Shared.Rent(byteCount);
            Marshal.Copy(samples, buffer, 0, byteCount);

            lock (_decodedAudioGate)
            {
                if (IsDisposed || flushVersion != Volatile.Read(ref _flushRequestedVersion))
                {
                    return;
                }

                _decodedAudio.AddSamples(buffer, 0, byteCount);
            }
        }
        catch (Exception exception)
        {
            SignalFault(exception);
        }
        finally
        {
            if (buffer is not null)
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }
    }

    /// <summary>
    /// Only records the wanted state and queues a reconcile; the output loop does the WASAPI pause.
    /// </summary>
    private void PauseAudio(nint _, long __)
    {
        try
        {
            Volatile.Write(ref _shouldBePlaying, 0);
            RequestOutputReconciliation();
        }
        catch (Exception exception)
        {
            SignalFault(exception);
        }
    }

    private void ResumeAudio(nint _, long __)
    {
        try
        {
            Volatile.Write(ref _shouldBePlaying, 1);
            RequestOutputReconciliation();
        }
        catch (Exception exception)
        {
            SignalFault(exception);
        }
    }

    /// <summary>
    /// Increments the version and clears the buffer under the same lock the render path holds, so
    /// no block is read between the two steps. The render path then outputs silence until the loop
    /// rebuilds the output.
    /// </summary>
    private void FlushAudio(nint _, long __)
    {
        try
        {
            Volatile.Write(ref _shouldBePlaying, 0);
            lock (_decodedAudioGate)
            {
                Interlocked.Increment(ref _flushRequestedVersion);
                ClearDecodedAudioAndResetPitch();
            }
            RequestOutputReconciliation();
        }
        catch (Exception exception)
        {
            SignalFault(exception);
        }
    }

    private void DrainAudio(nint _)
    {
        // Never block libVLC's drain callback.
    }

    /// <summary>
    /// Only the caller that changes the flag from 0 to 1 enqueues; if the write fails, the flag is
    /// reset so a later call can try again.
    /// </summary>
    private void RequestOutputReconciliation()
    {
        if (IsDisposed || Interlocked.Exchange(ref _reconcileCommandQueued, 1) != 0)
        {
            return;
        }

        if (!_outputCommands.Writer.TryWrite(ReconcileOutputCommand.Instance))
        {
            Interlocked.Exchange(ref _reconcileCommandQueued, 0);
        }
    }

    /// <summary>
    /// The effect reset is left to the render thread through the flag and applied before its next
    /// block.
    /// </summary>
    private void ClearDecodedAudioAndResetPitch()
    {
        lock (_decodedAudioGate)
        {
            _decodedAudio.ClearBuffer();
            Interlocked.Exchange(ref _resetPitchStateRequested, 1);
        }
    }

    /// <summary>
    /// Runs on the render thread inside the decoded-audio lock, before each block is read.
    /// </summary>
    private void PreparePitchProcessingBlock()
    {
        _parameterQueue.Drain();
        if (Interlocked.Exchange(ref _resetPitchStateRequested, 0) != 0)
        {
            _pitchEffect.Reset();
            _musicTone.RequestReset();
        }
    }

    private OutputInstance? GetCurrentOutput()
    {
        lock (_outputGate)
        {
            return _output;
        }
    }

    private bool IsCurrentOutput(OutputInstance output)
    {
        lock (_outputGate)
        {
            return ReferenceEquals(output, _output);
        }
    }

    private OutputInstance? DetachCurrentOutput()
    {
        lock (_outputGate)
        {
            var output = _output;
            _output = null;
            return output;
        }
    }

    private void InstallCurrentOutput(OutputInstance output)
    {
        lock (_outputGate)
        {
            _output = output;
        }
    }

    /// <summary>
    /// current selects the player's current latency, otherwise the average; if that read fails it
    /// tries the average, then 60 ms.
    /// </summary>
    private static TimeSpan GetOutputLatency(OutputInstance? output, bool current)
    {
        if (output is null)
        {
            return TimeSpan.FromMilliseconds(DesiredOutputLatencyMilliseconds);
        }

        try
        {
            return current ? output.Player.CurrentLatency : output.Player.AverageLatency;
        }
        catch
        {
            try
            {
                return output.Player.AverageLatency;
            }
            catch
            {
                return TimeSpan.FromMilliseconds(DesiredOutputLatencyMilliseconds);
            }
        }
    }

    /// <summary>
    /// ExpectedStop is set and the handler removed before Stop, so the resulting PlaybackStopped is
    /// not reported as a fault. Each release step swallows its own error so the next still runs.
    /// </summary>
    private static void StopAndDisposeOutput(OutputInstance? output)
    {
        if (output is null)
        {
            return;
        }

        Interlocked.Exchange(ref output.ExpectedStop, 1);
        if (output.PlaybackStoppedHandler is not null)
        {
            output.Player.PlaybackStopped -= output.PlaybackStoppedHandler;
        }

        try { output.Player.Stop(); } catch { }
        try { output.Player.Dispose(); } catch { }
        try { output.Device.Dispose(); } catch { }
    }

    /// <summary>
    /// Keeps the first failure message in CallbackFailure and raises Faulted only for the first
    /// fault; handler exceptions are swallowed so they cannot escape into a libVLC or WASAPI
    /// callback thread.
    /// </summary>
    private void SignalFault(Exception exception)
    {
        if (IsDisposed)
        {
            return;
        }

        var message = string.IsNullOrWhiteSpace(exception.Message)
            ? exception.GetType().Name
            : exception.Message;
        Interlocked.CompareExchange(ref _callbackFailure, message, null);
        if (Interlocked.Exchange(ref _faultWasSignaled, 1) == 0)
        {
            try { Faulted?.Invoke(message); } catch { }
        }
    }

    private void CompletePendingDeviceSwitches()
    {
        while (_outputCommands.Reader.TryRead(out var command))
        {
            if (command is SwitchOutputCommand switchCommand)
            {
                switchCommand.Completion.TrySetResult(new DeviceSwitchResult(
                    false,
                    "The karaoke pitch output is already closed."));
            }
        }
    }

    public string? CallbackFailure => Volatile.Read(ref _callbackFailure);

    private bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    /// <summary>
    /// Sets the disposed flag first so callbacks and new requests stop, then queues a shutdown and
    /// waits for the loop to release WASAPI; repeated calls return at once.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        Volatile.Write(ref _shouldBePlaying, 0);
        _outputCommands.Writer.TryWrite(ShutdownOutputCommand.Instance);
        _outputCommands.Writer.TryComplete();
        try
        {
            _outputControlTask.GetAwaiter().GetResult();
        }
        catch
        {
        }

        // Runs only after the loop has finished.
        _parameterQueue.Detach(_pitchEffect);
        lock (_decodedAudioGate)
        {
            _decodedAudio.ClearBuffer();
        }
    }

    /// <summary>
    /// Sits between the tone stage and the volume. Each read holds the decoded-audio lock, so
    /// flushes, clears and pitch resets cannot interleave with a block. It applies queued parameter
    /// changes and returns silence while a flush is unfinished.
    /// </summary>
    private sealed class ParameterDispatchingSampleProvider : ISampleProvider
    {
        private readonly ISampleProvider _source;
        private readonly Action _prepareBlock;
        private readonly object _decodedAudioGate;
        private readonly Func<bool> _timelineReady;

        public ParameterDispatchingSampleProvider(
            ISampleProvider source,
            Action prepareBlock,
            object decodedAudioGate,
            Func<bool> timelineReady)
        {
            _source = source;
            _prepareBlock = prepareBlock;
            _decodedAudioGate = decodedAudioGate;
            _timelineReady = timelineReady;
        }

        public WaveFormat WaveFormat => _source.WaveFormat;

        public int Read(Span<float> buffer)
        {
            lock (_decodedAudioGate)
            {
                if (!_timelineReady())
                {
                    // Muting while PCM is discarded leaves no old-song remnant
                    // in the pitch lookahead or WASAPI.
                    buffer.Clear();
                    return buffer.Length;
                }

                _prepareBlock();
                return _source.Read(buffer);
            }
        }
    }

    /// <summary>
    /// Pairs a player with its device and the identifier it was requested with; ExpectedStop is a
    /// field so Interlocked and Volatile can take it by ref.
    /// </summary>
    private sealed class OutputInstance
    {
        public OutputInstance(
            WasapiPlayer player,
            MMDevice device,
            string? requestedDeviceIdentifier)
        {
            Player = player;
            Device = device;
            RequestedDeviceIdentifier = requestedDeviceIdentifier;
        }

        public WasapiPlayer Player { get; }
        public MMDevice Device { get; }
        public string? RequestedDeviceIdentifier { get; }
        public EventHandler<StoppedEventArgs>? PlaybackStoppedHandler { get; set; }
        public int ExpectedStop = 0;
    }

    /// <summary>
    /// Commands for the output loop: reconcile state, switch device, or shut down.
    /// </summary>
    private abstract record OutputControlCommand;

    private sealed record ReconcileOutputCommand : OutputControlCommand
    {
        /// <summary>
        /// One shared instance is reused for every reconcile request.
        /// </summary>
        public static readonly ReconcileOutputCommand Instance = new();
    }

    private sealed record ShutdownOutputCommand : OutputControlCommand
    {
        public static readonly ShutdownOutputCommand Instance = new();
    }

    private sealed record SwitchOutputCommand(
        string? DeviceIdentifier,
        TaskCompletionSource<DeviceSwitchResult> Completion) : OutputControlCommand;

    /// <summary>
    /// UsedRequestedDevice is false after a fallback or a failure; Warning explains either case.
    /// </summary>
    private readonly record struct DeviceSwitchResult(
        bool UsedRequestedDevice,
        string? Warning);
}
