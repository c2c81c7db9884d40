/*
 * Which input channel to take: a mono mix, left or right.
 */
namespace EvvaDex.App;

public enum MicrophoneInputChannel
{
    MonoMix = 0,
    Left = 1,
    Right = 2
}
