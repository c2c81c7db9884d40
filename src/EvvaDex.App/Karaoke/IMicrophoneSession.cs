/*
 * Disposable microphone session that starts, silences, applies settings, reports peaks and raises
 * a fault event.
 */
namespace EvvaDex.App;

internal interface IMicrophoneSession : IDisposable
{
    bool IsRunning { get; }
    float InputPeak { get; }
    float OutputPeak { get; }
    event Action<IMicrophoneSession, string> Faulted;
    void Start();
    void Silence();
    void ApplySettings(SoundStudioSettings settings);
}
