using NAudio.CoreAudioApi;

namespace EvvaDex.App;

public sealed class WindowsAudioSessionLevelSource : IAudioLevelSource
{
    /// <summary>
    /// Polls to wait before probing again while no matching session exists or after a failure.
    /// </summary>
    private const int MissingSessionRetryPolls = 8;
    /// <summary>
    /// Polls between routine refreshes once at least one session is bound.
    /// </summary>
    private const int BoundSessionRefreshPolls = 120;

    private readonly uint _targetProcessId;
    private readonly int _ownerThreadId;

    // These Windows COM/NAudio objects are apartment-affine. Keep their entire
    // lifetime on the owning WPF UI thread and refresh them briefly after each
    // media/host rebinding rather than hopping between .NET worker threads.
    private readonly List<AudioSessionControl> _sessions = [];

    private MMDeviceEnumerator? _deviceEnumerator;
    private MMDevice? _device;
    private string? _deviceIdentifier;
    private int _pollsUntilDiscovery;
    private bool _disposed;

    public WindowsAudioSessionLevelSource()
        : this((uint)Environment.ProcessId)
    {
    }

    internal WindowsAudioSessionLevelSource(uint targetProcessId)
    {
        _targetProcessId = targetProcessId;
        _ownerThreadId = Environment.CurrentManagedThreadId;
    }

    public void Rebind(string? deviceIdentifier)
    {
        VerifyOwnerThread();
        if (_disposed)
        {
            return;
        }

        // A blank identifier falls back to the default console render endpoint.
        _deviceIdentifier = string.IsNullOrWhiteSpace(deviceIdentifier)
            ? null
            : deviceIdentifier;
        ReleaseBoundDeviceAndSessions();
        // Zero makes the next Poll run discovery immediately.
        _pollsUntilDiscovery = 0;
    }

    public float Poll()
    {
        // Unlike Rebind and Dispose, Poll never throws off the owner thread; it reports silence
        // instead.
        if (_disposed || Environment.CurrentManagedThreadId != _ownerThreadId)
        {
            return 0f;
        }

        try
        {
            // The counter drops by one per poll and discovery runs at zero. With 120, the next 120
            // polls reuse the binding and the 121st rediscovers.
            if (_pollsUntilDiscovery <= 0)
            {
                DiscoverSessions();
            }
            else
            {
                _pollsUntilDiscovery--;
            }

            var peakLevel = 0f;
            var sawSessionError = false;

            foreach (var session in _sessions)
            {
                try
                {
                    var sessionPeak = session.AudioMeterInformation?.MasterPeakValue ?? 0f;
                    peakLevel = AudioLevelPeakResolver.MergeProcessPeak(
                        peakLevel,
                        _targetProcessId,
                        session.GetProcessID,
                        sessionPeak);
                }
                catch (Exception)
                {
                    // An individual session can legitimately expire while the
                    // player is shutting down. Force the next poll to
                    // rediscover the sessions.
                    sawSessionError = true;
                }
            }

            if (sawSessionError)
            {
                // The peak from sessions that still answered is returned, and rediscovery happens
                // on the next poll.
                _pollsUntilDiscovery = 0;
            }

            return peakLevel;
        }
        catch (Exception)
        {
            ReleaseBoundDeviceAndSessions();

            // WASAPI occasionally tears down its device/session enumerators
            // while the target player is disposing. Reset to zero and probe
            // again after a bounded cooldown; metering is presentation only
            // and must never take down the application.
            _pollsUntilDiscovery = MissingSessionRetryPolls;
            return 0f;
        }
    }

    public void Dispose()
    {
        VerifyOwnerThread();
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Releasing the binding keeps the enumerator for reuse, so Dispose frees it separately.
        ReleaseBoundDeviceAndSessions();
        DisposeSafely(_deviceEnumerator);
        _deviceEnumerator = null;
    }

    private void DiscoverSessions()
    {
        MMDevice? boundDevice = null;
        var matchedSessions = new List<AudioSessionControl>();

        try
        {
            // The enumerator survives rebinding and is replaced only after a failed discovery.
            _deviceEnumerator ??= new MMDeviceEnumerator();
            boundDevice = _deviceIdentifier is null
                ? _deviceEnumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console)
                : _deviceEnumerator.GetDevice(_deviceIdentifier);
            // Refresh so that sessions created since the last query are included.
            boundDevice.AudioSessionManager.RefreshSessions();
            var sessions = boundDevice.AudioSessionManager.Sessions;

            for (var i = 0; i < sessions.Count; i++)
            {
                AudioSessionControl? session = null;
                try
                {
                    session = sessions[i];
                    if (session.GetProcessID == _targetProcessId)
                    {
                        matchedSessions.Add(session);
                        // Clearing the local hands ownership to matchedSessions, so finally
                        // disposes only non-matching sessions.
                        session = null;
                    }
                }
                catch (Exception)
                {
                    // Avoid holding a COM RCW that cannot be queried safely.
                }
                finally
                {
                    DisposeSafely(session);
                }
            }

            // On success, the previous binding is released only after enumeration finishes, then
            // replaced by the new device and sessions.
            ReleaseBoundDeviceAndSessions();
            _device = boundDevice;
            // Nulling the locals after the transfer keeps the catch block from disposing objects
            // the fields now own.
            boundDevice = null;
            _sessions.AddRange(matchedSessions);
            matchedSessions.Clear();

            // VLC can add its audio session shortly after playback begins.
            // Retry more aggressively until it appears, then refresh that
            // valid binding cheaply and only occasionally.
            _pollsUntilDiscovery = _sessions.Count == 0
                ? MissingSessionRetryPolls
                : BoundSessionRefreshPolls;
        }
        catch (Exception)
        {
            // Discard the incomplete probe together with the prior binding.
            foreach (var session in matchedSessions)
            {
                DisposeSafely(session);
            }
            DisposeSafely(boundDevice);
            ReleaseBoundDeviceAndSessions();
            // The enumerator itself may hold a stale COM interface. Release it
            // too so a fresh instance/default endpoint is queried after retry.
            DisposeSafely(_deviceEnumerator);
            _deviceEnumerator = null;
            _pollsUntilDiscovery = MissingSessionRetryPolls;
        }
    }

    private void ReleaseBoundDeviceAndSessions()
    {
        foreach (var session in _sessions)
        {
            DisposeSafely(session);
        }
        _sessions.Clear();

        DisposeSafely(_device);
        _device = null;
    }

    private void VerifyOwnerThread()
    {
        if (Environment.CurrentManagedThreadId != _ownerThreadId)
        {
            throw new InvalidOperationException(
                "Windows audio metering must be rebound and disposed on its creating thread.");
        }
    }

    private static void DisposeSafely(IDisposable? disposable)
    {
        try
        {
            disposable?.Dispose();
        }
        catch (Exception)
        {
            // Never let native cleanup failure interrupt player teardown or
            // prevent the managed reference from being cleared by the caller.
        }
    }
}
