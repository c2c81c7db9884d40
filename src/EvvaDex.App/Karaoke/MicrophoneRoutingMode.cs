/*
 * Microphone routing options, each pinned to an explicit numeric value.
 */
namespace EvvaDex.App;

public enum MicrophoneRoutingMode
{
    ComputerInput = 0,
    MixerInput = 1,
    ExternalMixer = 2
}
