/*
 * Disposable level source, rebound to a device by identifier and then polled.
 */
namespace EvvaDex.App;

public interface IAudioLevelSource : IDisposable
{
    void Rebind(string deviceIdentifier);
    float Poll();
}
