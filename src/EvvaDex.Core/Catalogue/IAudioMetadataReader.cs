/*
 * Contract that turns one audio file path into an AudioMetadata value.
 */
namespace EvvaDex.Core.Catalogue;

public interface IAudioMetadataReader
{
    AudioMetadata Read(string audioFilePath);
}
