/*
 * Turns a lighting frame's energy, beat pulse and chase phase into six stage brightness values,
 * each clamped to the range 0 to 1. Create cleans the three inputs once and passes them to
 * CalculateStage, once per stage, each with its own threshold. Each stage mixes a steady glow with
 * a moving chase peak. The steady glow rises as energy crosses a softened band around that stage's
 * threshold. The chase peak's position around the six stages follows the phase, and the beat pulse
 * strengthens it. The record struct holds the result.
 */
using System;
using System.Runtime.CompilerServices;

namespace EvvaDex.App;

/// <summary>
/// Presentation model for chase lighting. Each stage is a normalized brightness value.
/// </summary>
public readonly record struct JukeboxChaseStageFrame(
    double Stage0,
    double Stage1,
    double Stage2,
    double Stage3,
    double Stage4,
    double Stage5)
{
    /// <summary>
    /// Any stage above 0.001 counts as lit, so tiny values left by the exponential falloff read as
    /// dark.
    /// </summary>
    public bool HasVisibleActivity =>
        Stage0 > 0.001 ||
        Stage1 > 0.001 ||
        Stage2 > 0.001 ||
        Stage3 > 0.001 ||
        Stage4 > 0.001 ||
        Stage5 > 0.001;
}

/// <summary>
/// Converts a lighting frame into a smooth six-stage chase sequence.
/// Signal thresholds progressively reveal stages to avoid a binary sparkle/no-sparkle display.
/// </summary>
public static class JukeboxChaseStageMapper
{
    private const int StageCount = 6;
    private const double ThresholdSoftness = 0.16;

    public static JukeboxChaseStageFrame Create(JukeboxLightingFrame frame)
    {
        // A non-finite value becomes 0, and any other value is clamped to 0..1.
        var energy = SanitizeUnit(frame.Energy);
        var beat = SanitizeUnit(frame.BeatPulse);
        // Only the fractional part of the phase is kept, so 2.25 becomes 0.25 and -0.25 becomes
        // 0.75.
        var phase = WrapUnit(frame.ChasePhase);

        return new JukeboxChaseStageFrame(
            CalculateStage(0, 0.08, energy, beat, phase),
            CalculateStage(1, 0.24, energy, beat, phase),
            CalculateStage(2, 0.40, energy, beat, phase),
            CalculateStage(3, 0.56, energy, beat, phase),
            CalculateStage(4, 0.72, energy, beat, phase),
            CalculateStage(5, 0.88, energy, beat, phase));
    }

    private static double CalculateStage(
        int stage,
        double threshold,
        double energy,
        double beat,
        double phase)
    {
        // With softness 0.16, stage 2 (threshold 0.40) ramps from 0.24 to 0.56. For stage 0 the
        // lower edge is clamped from -0.08 up to 0.
        var intensity = SmoothStep(
            Math.Max(0.0, threshold - ThresholdSoftness),
            threshold + ThresholdSoftness,
            energy);

        // The distance is measured in stage units and wrapped into [0, 6). For phase 0.25 and
        // stage 3, 1.5 - 3 = -1.5 wraps to 4.5, and the circular distance is min(4.5, 1.5) = 1.5.
        var distance = WrapDistance(phase * StageCount - stage);
        var circularDistance = Math.Min(distance, StageCount - distance);
        // The leading peak is 1 at distance 0 and falls to exp(-6) three stages away, where the
        // cosine is -1.
        var leading = Math.Exp(-3.0 * (1.0 - Math.Cos(circularDistance * Math.PI / 3.0)));

        // The trailing glow uses the forward wrapped distance shifted by 0.6. It is weaker (0.45)
        // and falls off more gently than the leading peak.
        var trailingDistance = distance - 0.6;
        var trailing = 0.45 * Math.Exp(
            -2.0 * (1.0 - Math.Cos(trailingDistance * Math.PI / 3.0)));

        var movingChase = Math.Max(leading, trailing);
        var peakBoost = Math.Clamp(Math.Pow(energy, 0.55) + beat, 0.0, 1.0);
        var brightness = 0.62 * intensity + (0.55 + 0.45 * beat) * movingChase * peakBoost;

        // The beat adds extra light only to the leading peak before the final clamp.
        return Math.Clamp(brightness + (0.30 * beat * leading), 0.0, 1.0);
    }

    private static double SmoothStep(double lower, double upper, double value)
    {
        if (value <= lower)
        {
            return 0.0;
        }

        if (value >= upper)
        {
            return 1.0;
        }

        var t = (value - lower) / (upper - lower);
        return t * t * (3.0 - 2.0 * t);
    }

    private static double SanitizeUnit(double value)
    {
        return double.IsFinite(value) ? Math.Clamp(value, 0.0, 1.0) : 0.0;
    }

    private static double WrapUnit(double value)
    {
        if (!double.IsFinite(value))
        {
            return 0.0;
        }

        return value - Math.Floor(value);
    }

    private static double WrapDistance(double value)
    {
        // In C#, % keeps the sign of the dividend, so a negative remainder is shifted up by 6.
        var wrapped = value % StageCount;
        return wrapped < 0 ? wrapped + StageCount : wrapped;
    }
}
