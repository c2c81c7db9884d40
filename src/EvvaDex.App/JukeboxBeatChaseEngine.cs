/*
 * Turns a stream of normalized audio peak readings into lighting frames: a smoothed energy level,
 * a decaying beat pulse, a beat flag, and a chase phase that advances faster with energy and
 * beats. Step is called once per tick with the elapsed time, all state is carried in fields
 * between calls, and Reset returns everything to its starting values.
 */
namespace EvvaDex.App;

public readonly record struct JukeboxLightingFrame(
    double Energy,
    double BeatPulse,
    bool BeatTriggered,
    double ChasePhase,
    double ChaseSpeed);

public sealed class JukeboxBeatChaseEngine
{
    /// <summary>
    /// Long gaps are clamped to 0.2 s so one stalled tick cannot make a single step jump far; zero
    /// or negative elapsed time returns the previous Frame unchanged.
    /// </summary>
    private const double MaximumStepSeconds = 0.2;
    private const double EnergyAttackSeconds = 0.035;
    private const double EnergyReleaseSeconds = 0.22;
    private const double BaselineRiseSeconds = 0.42;
    private const double BaselineFallSeconds = 0.8;
    private const double MinimumRawBeatPeak = 0.16;
    private const double BeatTransientThreshold = 0.10;
    private const double BeatRiseThreshold = 0.025;
    private const double BeatRearmTransient = 0.06;
    private const double BeatRearmDrop = 0.05;
    private const double BeatCooldownSeconds = 0.16;
    private const double BeatPulseDecaySeconds = 0.17;
    private const double IdleChaseSpeed = 0.45;
    private const double EnergyChaseSpeed = 1.15;
    private const double BeatChaseSpeed = 1.40;

    private double _energy;
    private double _adaptiveBaseline;
    private double _previousDrive;
    private double _beatPulse;
    private double _beatCooldownRemaining;
    private double _chasePhase;
    private double _chaseSpeed;
    private bool _beatArmed = true;

    public JukeboxLightingFrame Frame { get; private set; }

    public JukeboxLightingFrame Step(
        double normalizedPeak,
        bool shouldReact,
        TimeSpan elapsed)
    {
        var deltaSeconds = Math.Clamp(elapsed.TotalSeconds, 0, MaximumStepSeconds);
        if (deltaSeconds <= 0)
        {
            return Frame;
        }

        var raw = SanitizePeak(normalizedPeak);
        // The 0.65 exponent lifts quiet levels: raw 0.25 becomes about 0.41. When not reacting the
        // target is 0, so energy, baseline and chase all wind down.
        var target = shouldReact ? Math.Pow(raw, 0.65) : 0;

        var energyTimeConstant = target > _energy
            ? EnergyAttackSeconds
            : EnergyReleaseSeconds;

        // Exponential smoothing by time constant keeps the response independent of frame rate: a
        // 16 ms step with the 0.035 s attack gives alpha of about 0.37.
        var energyAlpha = 1 - Math.Exp(-deltaSeconds / energyTimeConstant);
        _energy += (target - _energy) * energyAlpha;

        // Tiny values are snapped to zero so the chase-speed test below can reach its stopped
        // state instead of decaying forever.
        if (_energy < 0.001)
        {
            _energy = 0;
        }

        _beatCooldownRemaining = Math.Max(0, _beatCooldownRemaining - deltaSeconds);
        _beatPulse *= Math.Exp(-deltaSeconds / BeatPulseDecaySeconds);

        if (_beatPulse < 0.001)
        {
            _beatPulse = 0;
        }

        // A slow asymmetric baseline is much more important than the absolute
        // level. A complex song with several drums exposes a high sustained
        // floor. Each new drum hit still rises above that floor. This is what
        // allows “Lose Yourself” style material to respond denser than, for
        // example, a simpler song with a lower absolute RMS.
        var baselineTimeConstant = target > _adaptiveBaseline
            ? BaselineRiseSeconds
            : BaselineFallSeconds;

        var baselineAlpha = 1 - Math.Exp(-deltaSeconds / baselineTimeConstant);

        _adaptiveBaseline += (target - _adaptiveBaseline) * baselineAlpha;

        // The transient is how far the target exceeds the slow baseline; the rise is the change
        // since the previous step.
        var transient = Math.Max(0, target - _adaptiveBaseline);
        var rise = target - _previousDrive;

        // After a beat, triggering stays disabled until the transient falls to 0.06 or less, the
        // target drops by at least 0.05 in one step, or the input goes silent.
        if (!_beatArmed)
        {
            if (transient <= BeatRearmTransient ||
                rise <= -BeatRearmDrop ||
                target <= 0)
            {
                _beatArmed = true;
            }
        }

        // For example, with baseline 0.30, previous target 0.40 and target 0.45 (raw about 0.29),
        // armed and out of cooldown: transient 0.15 and rise 0.05 both pass, so a beat fires.
        var beatTriggered =
            shouldReact &&
            _beatArmed &&
            _beatCooldownRemaining <= 0 &&
            raw >= MinimumRawBeatPeak &&
            transient >= BeatTransientThreshold &&
            rise >= BeatRiseThreshold;

        if (beatTriggered)
        {
            _beatPulse = 1;
            // The 0.16 s cooldown allows at most about six beats per second.
            _beatCooldownRemaining = BeatCooldownSeconds;
            _beatArmed = false;
        }

        _previousDrive = target;

        // For example, energy 0.5 with a fresh pulse of 1 gives 0.45 + 0.575 + 1.40 = 2.425 phase
        // cycles per second; the speed is 0 when not reacting, so the phase holds still.
        _chaseSpeed =
            shouldReact && (_energy > 0 || _beatPulse > 0)
                ? IdleChaseSpeed + EnergyChaseSpeed * _energy + BeatChaseSpeed * _beatPulse
                : 0;

        if (_chaseSpeed > 0)
        {
            // Wrapping keeps the phase in the range [0, 1).
            _chasePhase = WrapUnit(_chasePhase + _chaseSpeed * deltaSeconds);
        }

        Frame = new JukeboxLightingFrame(
            Energy: Math.Clamp(_energy, 0, 1),
            BeatPulse: Math.Clamp(_beatPulse, 0, 1),
            BeatTriggered: beatTriggered,
            ChasePhase: _chasePhase,
            ChaseSpeed: _chaseSpeed);

        return Frame;
    }

    public void Reset()
    {
        _energy = 0;
        _adaptiveBaseline = 0;
        _previousDrive = 0;
        _beatPulse = 0;
        _beatCooldownRemaining = 0;
        _chasePhase = 0;
        _chaseSpeed = 0;
        _beatArmed = true;
        Frame = default;
    }

    private static double SanitizePeak(double peak)
    {
        // NaN and infinite readings are treated as silence.
        if (!double.IsFinite(peak))
        {
            return 0;
        }

        return Math.Clamp(peak, 0, 1);
    }

    private static double WrapUnit(double value)
    {
        return value - Math.Floor(value);
    }
}
