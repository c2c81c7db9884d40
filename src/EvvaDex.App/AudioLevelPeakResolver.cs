namespace EvvaDex.App;

/// <summary>
/// Non-finite peaks are ignored and the rest are clamped to 0–1, so a reading of 1.3 counts as 1.
/// </summary>
internal static class AudioLevelPeakResolver
{
    /// <summary>Adds a session's meter peak to the running peak when the session belongs to the target process.</summary>
    public static float MergeProcessPeak(float current, uint targetPid, uint sessionPid, float sessionPeak)
        => sessionPid == targetPid && float.IsFinite(sessionPeak)
            ? Math.Max(current, Math.Clamp(sessionPeak, 0f, 1f))
            : current;
}
