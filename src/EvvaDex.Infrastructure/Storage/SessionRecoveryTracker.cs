using System;
using EvvaDex.Core.Storage;

namespace EvvaDex.Infrastructure.Storage;

/// <summary>Distinguishes an abnormal prior shutdown from a normal one.</summary>
public sealed class SessionRecoveryTracker
{
    private const string CleanExitSettingKey = "session-clean-exit";
    private readonly IEvvaDexStore _store;

    /// <summary>Initializes a recovery tracker for the given store.</summary>
    public SessionRecoveryTracker(IEvvaDexStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <summary>Returns true when the previous session did not exit cleanly.</summary>
    public bool BeginSession()
    {
        // A leftover "0" means the last session began but never reached MarkCleanExit; any other
        // value, or none, counts as clean.
        var unclean = string.Equals(_store.GetSetting(CleanExitSettingKey), "0", StringComparison.Ordinal);
        // Must follow the read, or every session would look unclean.
        _store.SetSetting(CleanExitSettingKey, "0");
        return unclean;
    }

    /// <summary>Records a normal application shutdown.</summary>
    public void MarkCleanExit() => _store.SetSetting(CleanExitSettingKey, "1");
}
