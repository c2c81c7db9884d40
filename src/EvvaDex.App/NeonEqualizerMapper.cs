namespace EvvaDex.App;

/// <summary>
/// Height (ScaleY) of each Neon Midnight equalizer bar for a lighting frame. Bars rest at the idle
/// floor, rise with the music's energy along a wave that follows the chase phase, and all jump on a beat.
/// </summary>
public static class NeonEqualizerMapper
{
    private const double IdleScale = 0.08d;

    public static double GetBarScale(JukeboxLightingFrame frame, int index, int count)
    {
        var energy = SanitizeUnit(frame.Energy);
        var beat = SanitizeUnit(frame.BeatPulse);
        var phase = double.IsFinite(frame.ChasePhase) ? frame.ChasePhase : 0d;
        // Each bar peaks when its centre, (index + 0.5) / count, equals the phase. For example,
        // with 4 bars and phase 0.125, bar 0 has wave 1.
        var wave = 0.5d + 0.5d * Math.Cos(2d * Math.PI * ((index + 0.5d) / count - phase));
        // Full energy plus a full beat reaches 1.35, and the clamp below caps it at 1.
        var level = energy * (0.45d + 0.55d * wave) + 0.35d * beat;
        return Math.Clamp(IdleScale + (1d - IdleScale) * level, IdleScale, 1d);
    }

    private static double SanitizeUnit(double value) => double.IsFinite(value) ? Math.Clamp(value, 0d, 1d) : 0d;
}
