/*
 * Builds a short two-note stereo test tone and plays it through a Windows render endpoint.
 * QuickSetupTestTone produces float samples on demand. PlayAsync resolves the device, feeds the
 * tone to a WASAPI player and waits for it to report stopping.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace EvvaDex.App;

public sealed class QuickSetupTestTone : ISampleProvider
{
    public const int SampleRate = 48000;
    /// <summary>
    /// 57600 frames at 48000 Hz is 1.2 s, split into two 0.6 s segments.
    /// </summary>
    public const int Frames = 57600;
    public const float PeakLimit = 0.05f;
    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, 2);
    private int _sample;
    public int Read(float[] buffer, int offset, int count)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        // Comparing offset against Length minus count checks the range without the overflow that
        // offset + count could cause.
        if (offset < 0 || count < 0 || offset > buffer.Length - count) throw new ArgumentOutOfRangeException(nameof(count));
        return Read(buffer.AsSpan(offset, count));
    }
    public int Read(Span<float> buffer)
    {
        // Counts interleaved samples, two per frame. After all 115200 have been written this
        // returns 0, which ends the stream. Nothing resets _sample, so each instance plays only
        // once.
        var samples = Math.Min(buffer.Length, Frames * 2 - _sample);
        for (var i = 0; i < samples; i++)
        {
            // Integer division gives both channels of a frame the same time, so left and right
            // carry the same signal.
            var t = _sample / 2 / (double)SampleRate;
            var segment = t < .6 ? t : t - .6;
            // Fades in over 25 ms and out over 40 ms, reaching zero at 0.48 s. Past that the value
            // turns negative and clamps to 0, which leaves 0.12 s of silence. For example, at
            // segment 0.01 s the envelope is min(0.4, 11.75) = 0.4.
            var envelope = Math.Clamp(Math.Min(segment / .025, (.48 - segment) / .04), 0, 1);
            buffer[i] = PeakLimit * (float)(envelope * Math.Sin(2 * Math.PI * (t < .6 ? 440 : 660) * segment));
            _sample++;
        }
        return samples;
    }
}

public static class QuickSetupTestSound
{
    public static void CheckOutputAvailable(string outputIdentifier)
    {
        using var enumerator = new MMDeviceEnumerator();
        // A blank identifier falls back to the default multimedia output.
        using var device = string.IsNullOrWhiteSpace(outputIdentifier)
            ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
            : enumerator.GetDevice(outputIdentifier);
        if (device.State != DeviceState.Active || device.DataFlow != DataFlow.Render)
            throw new InvalidOperationException("The selected output is not connected.");
    }

    public static Task PlayAsync(string outputIdentifier, CancellationToken token) => Task.Run(() =>
    {
        token.ThrowIfCancellationRequested();
        using var enumerator = new MMDeviceEnumerator();
        using var device = string.IsNullOrWhiteSpace(outputIdentifier)
            ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
            : enumerator.GetDevice(outputIdentifier);
        if (device.State != DeviceState.Active || device.DataFlow != DataFlow.Render)
            throw new InvalidOperationException("The selected output is not connected.");
        using var player = new WasapiPlayerBuilder().WithDevice(device).WithSharedMode().WithEventSync()
            .WithLatency(60).WithLowLatency(false).WithCategory(AudioStreamCategory.Media).Build();
        // Completes with the stop exception, or with null when playback ends normally.
        var stopped = new TaskCompletionSource<Exception?>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnStopped(object? sender, StoppedEventArgs args) => stopped.TrySetResult(args.Exception);
        player.PlaybackStopped += OnStopped;
        try
        {
            player.Init(new SampleToWaveProvider(new QuickSetupTestTone()));
            token.ThrowIfCancellationRequested();
            player.Play();
            // Blocks this pool thread for up to 4 s, well over the 1.2 s tone. A timeout or a
            // cancellation throws from here.
            var error = stopped.Task.WaitAsync(TimeSpan.FromSeconds(4), token).GetAwaiter().GetResult();
            if (error is not null) throw new InvalidOperationException("The speaker test could not finish.", error);
            token.ThrowIfCancellationRequested();
        }
        finally { player.PlaybackStopped -= OnStopped; player.Stop(); }
    }, token);
}
