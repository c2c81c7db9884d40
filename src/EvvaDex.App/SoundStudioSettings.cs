/*
 * Holds sound-studio configuration as an immutable record: routing, input device and channel,
 * volumes, bass, mid and treble levels for mic and music, effect amounts and toggles. Normalize
 * forces undefined or out-of-range values into fixed bounds, and WithVocalPreset resets the vocal
 * fields to neutral before applying a named preset. Both return new copies through
 * with-expressions and leave the original untouched.
 */
using System.Collections.Immutable;
using System.Windows;
using System.Windows.Controls;

namespace EvvaDex.App;

public sealed record SoundInputDevice(string DeviceIdentifier, string Description)
{
    /// <summary>
    /// String conversion yields only the description, in place of the record's generated member
    /// listing.
    /// </summary>
    public override string ToString() => Description;
}

public sealed record SoundStudioSettings
{
    public MicrophoneRoutingMode RoutingMode { get; init; }
    public string? InputDeviceIdentifier { get; init; }
    public MicrophoneInputChannel InputChannel { get; init; }
    public double MicVolume { get; init; } = 35;
    public double MasterVolume { get; init; } = 100;
    public double MicBass { get; init; }
    public double MicMid { get; init; }
    public double MicTreble { get; init; }
    public double MusicBass { get; init; }
    public double MusicMid { get; init; }
    public double MusicTreble { get; init; }
    public double ReverbPercent { get; init; }
    public double EchoPercent { get; init; }
    public double EchoMilliseconds { get; init; } = 180;
    public bool CompressorEnabled { get; init; }
    public bool GateEnabled { get; init; }
    public bool EffectsBypassed { get; init; }

    /// <summary>
    /// Undefined enum values fall back to default and blank device identifiers to null, and numbers
    /// are clamped: MicVolume 150 becomes 100 and EchoMilliseconds 20 becomes 60.
    /// </summary>
    public SoundStudioSettings Normalize() => this with
    {
        RoutingMode = Enum.IsDefined(RoutingMode) ? RoutingMode : default,
        InputChannel = Enum.IsDefined(InputChannel) ? InputChannel : default,
        InputDeviceIdentifier = string.IsNullOrWhiteSpace(InputDeviceIdentifier) ? null : InputDeviceIdentifier,
        MicVolume = Clamp(MicVolume, 0, 100),
        MasterVolume = Clamp(MasterVolume, 0, 100),
        MicBass = Clamp(MicBass, -12, 12),
        MicMid = Clamp(MicMid, -12, 12),
        MicTreble = Clamp(MicTreble, -12, 12),
        MusicBass = Clamp(MusicBass, -12, 12),
        MusicMid = Clamp(MusicMid, -12, 12),
        MusicTreble = Clamp(MusicTreble, -12, 12),
        ReverbPercent = Clamp(ReverbPercent, 0, 50),
        EchoPercent = Clamp(EchoPercent, 0, 50),
        EchoMilliseconds = Clamp(EchoMilliseconds, 60, 500)
    };

    /// <summary>
    /// The reset runs first so that settings from an earlier preset never carry into the next one.
    /// </summary>
    public SoundStudioSettings WithVocalPreset(string name) => (this with
    {
        MicBass = 0,
        MicMid = 0,
        MicTreble = 0,
        ReverbPercent = 0,
        EchoPercent = 0,
        EchoMilliseconds = 180,
        CompressorEnabled = false,
        GateEnabled = false,
        EffectsBypassed = false
    }).ApplyPreset(name);

    /// <summary>
    /// An unrecognised name returns the record unchanged, so after the reset only the neutral
    /// values remain.
    /// </summary>
    private SoundStudioSettings ApplyPreset(string name) => name switch
    {
        "Warm Vocal" => this with { MicBass = 2, MicTreble = -1, ReverbPercent = 10, CompressorEnabled = true },
        "Small Stage" => this with { ReverbPercent = 18, CompressorEnabled = true },
        "Concert Hall" => this with { ReverbPercent = 35, EchoPercent = 8, EchoMilliseconds = 260 },
        "Rock Echo" => this with { MicMid = 2, ReverbPercent = 12, EchoPercent = 25, EchoMilliseconds = 140, CompressorEnabled = true },
        _ => this
    };

    private static double Clamp(double value, double min, double max)
    {
        // Non-finite input such as NaN maps to zero clamped into range, so a NaN EchoMilliseconds
        // yields 60, not zero.
        return double.IsFinite(value) ? Math.Clamp(value, min, max) : Math.Clamp(0, min, max);
    }
}
