/*
 * Holds an immutable karaoke key shift in semitones (-6 to 6) and a tempo percentage (80 to 120),
 * clamped on every construction. Derived properties turn these into playback multipliers and a
 * signed label. Each adjust or reset call returns a new instance instead of changing this one.
 */
using System.Globalization;

namespace EvvaDex.App;

public sealed record KaraokePlaybackSettings
{
    public const int MinimumKeySemitones = -6;
    public const int MaximumKeySemitones = 6;
    public const int DefaultKeySemitones = 0;

    public const int MinimumTempoPercent = 80;
    public const int MaximumTempoPercent = 120;
    public const int DefaultTempoPercent = 100;

    public KaraokePlaybackSettings(int keySemitones = DefaultKeySemitones, int tempoPercent = DefaultTempoPercent)
    {
        KeySemitones = Math.Clamp(keySemitones, MinimumKeySemitones, MaximumKeySemitones);
        TempoPercent = Math.Clamp(tempoPercent, MinimumTempoPercent, MaximumTempoPercent);
    }

    public int KeySemitones { get; }

    public int TempoPercent { get; }

    /// <summary>
    /// 110 percent gives a rate of 1.1.
    /// </summary>
    public float TempoRate => TempoPercent / 100f;

    /// <summary>
    /// Equal-temperament ratio 2^(n/12): +6 gives about 1.414, -6 about 0.707, 0 exactly 1.
    /// </summary>
    public float PitchFactor => (float)Math.Pow(2, KeySemitones / 12.0);

    /// <summary>
    /// Positive values get a plus sign, so 3 shows as "+3", -2 as "-2" and zero as plain "0".
    /// </summary>
    public string KeyLabel => KeySemitones.ToString("+0;-0;0", CultureInfo.InvariantCulture);

    public KaraokePlaybackSettings AdjustKey(int semitoneDelta)
    {
        return new KaraokePlaybackSettings(AddAndClamp(KeySemitones, semitoneDelta, MinimumKeySemitones, MaximumKeySemitones), TempoPercent);
    }

    public KaraokePlaybackSettings AdjustTempo(int percentagePointDelta)
    {
        return new KaraokePlaybackSettings(
            KeySemitones,
            AddAndClamp(TempoPercent, percentagePointDelta, MinimumTempoPercent, MaximumTempoPercent));
    }

    public KaraokePlaybackSettings Reset()
    {
        return new KaraokePlaybackSettings(DefaultKeySemitones, DefaultTempoPercent);
    }

    private static int AddAndClamp(int value, int delta, int minimum, int maximum)
    {
        // Adding in long keeps a huge delta from wrapping before the clamp, so 6 + int.MaxValue
        // still ends at 6.
        return (int)Math.Clamp((long)value + delta, minimum, maximum);
    }
}
