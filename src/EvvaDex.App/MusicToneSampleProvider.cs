using NAudio.Effects;
using NAudio.Wave;

namespace EvvaDex.App;

/// <summary>
/// Bass/mid/treble equaliser on the karaoke backing track. SetTone is called from the UI thread;
/// the new gains and any requested reset are applied on the audio thread before the next block.
/// </summary>
public sealed class MusicToneSampleProvider : ISampleProvider
{
    private readonly EqualizerBand _bass = EqualizerBand.LowShelf(120f, 0f);
    private readonly EqualizerBand _mid = EqualizerBand.Peaking(1000f, 0.7f, 0f);
    private readonly EqualizerBand _treble = EqualizerBand.HighShelf(8000f, 0f);
    private readonly Equalizer _equalizer;
    private readonly EffectSampleProvider _output;
    private ToneGains? _pendingTone;
    private int _resetRequested;

    public MusicToneSampleProvider(ISampleProvider source)
    {
        _equalizer = new Equalizer([_bass, _mid, _treble]);
        _output = new EffectSampleProvider(source, _equalizer);
    }

    public WaveFormat WaveFormat => _output.WaveFormat;

    /// <summary>
    /// The three gains travel as one record, so the audio thread never applies a mix of old and new
    /// values.
    /// </summary>
    public void SetTone(double bassDb, double midDb, double trebleDb)
        => Volatile.Write(ref _pendingTone, new ToneGains((float)bassDb, (float)midDb, (float)trebleDb));

    public void RequestReset() => Interlocked.Exchange(ref _resetRequested, 1);

    public int Read(Span<float> buffer)
    {
        // Taking and clearing the pending gains in one step means several SetTone calls between
        // blocks collapse into the last one, applied once.
        if (Interlocked.Exchange(ref _pendingTone, null) is { } tone)
        {
            _bass.GainDb = tone.Bass;
            _mid.GainDb = tone.Mid;
            _treble.GainDb = tone.Treble;
            _equalizer.Update();
        }

        // The reset runs after any new gains, so a block with both requests starts from cleared
        // filter state with the new gains.
        if (Interlocked.Exchange(ref _resetRequested, 0) != 0)
        {
            _equalizer.Reset();
        }

        return _output.Read(buffer);
    }

    private sealed record ToneGains(float Bass, float Mid, float Treble);
}
