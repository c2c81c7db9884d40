/*
 * Result of validating a karaoke request; only two outcomes exist.
 */
namespace EvvaDex.App;

public enum KaraokeRequestValidation
{
    Valid = 0,
    NotKaraoke = 1
}
