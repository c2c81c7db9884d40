namespace EvvaDex.Core.Licensing;

/// <summary>Re-checks the licence while the player is open and reports once when use is no longer allowed.</summary>
public sealed class LicenceAccessMonitor : IDisposable
{
	private static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);
	private static readonly TimeSpan ShortestInterval = TimeSpan.FromSeconds(1);
	private readonly ILicenceActivation _activation;
	private bool _checking;
	private bool _disposed;

	internal LicenceAccessMonitor(ILicenceActivation activation, LicenceSessionResult state)
	{
		_activation = activation;
		State = state;
	}

	/// <summary>Raised on the context that called CheckAsync.</summary>
	public event Action<LicenceSessionResult>? AccessLostDetected;

	/// <summary>
	/// CheckInterval gives 5 minutes with no trial end; with 90 seconds left it gives 90 seconds,
	/// and never less than 1 second, also once the trial is past.
	/// </summary>
	public LicenceSessionResult State { get; private set; }

	/// <summary>Shortens as the trial end nears, so the player closes when the trial ends.</summary>
	public TimeSpan CheckInterval => State.TrialEndsAt - DateTimeOffset.UtcNow is { } left && left < Interval
		? (left > ShortestInterval ? left : ShortestInterval)
		: Interval;

	internal bool AccessLost { get; private set; }

	internal bool ManagementRequested { get; private set; }

	/// <summary>Never throws: runs from a timer handler, also after the player has closed.</summary>
	public async Task CheckAsync(CancellationToken cancellationToken)
	{
		// _checking stops timer ticks from overlapping; once access is lost no further check runs,
		// so the event fires at most once.
		if (_disposed || _checking || AccessLost) return;
		_checking = true;
		LicenceSessionResult state;
		try
		{
			state = await _activation.CheckAsync(cancellationToken);
		}
		catch (OperationCanceledException)
		{
			// Cancellation leaves State as it was.
			return;
		}
		catch
		{
			// Any other failure counts as ServiceUnavailable rather than escaping the timer
			// handler.
			state = new LicenceSessionResult(LicenceSessionStatus.ServiceUnavailable);
		}
		finally
		{
			_checking = false;
		}

		// A Dispose during the await drops the result and raises nothing.
		if (_disposed) return;
		State = state;
		if (!state.CanUseApplication)
		{
			AccessLost = true;
			AccessLostDetected?.Invoke(state);
		}
	}

	public void RequestManagementAfterPlayerCloses() => ManagementRequested = true;

	public void Dispose() => _disposed = true;
}
