/*
 * Reads, checks and rewrites this computer's saved licence through the store. Every public
 * operation runs under one gate: it reads the record, evaluates it against the current time and
 * this device, and writes any change through WriteAsync, whose revision check turns a competing
 * writer into Busy. IO and access errors from the store become statuses rather than exceptions.
 * Deactivation takes two calls: BeginDeactivationAsync marks the record pending and hands out a
 * transfer id, and CompleteDeactivationAsync, given that id, marks the record deactivated.
 */
namespace EvvaDex.Core.Licensing;

/// <summary>
/// This computer's licence state, kept through the store: each write carries the read revision + 1, and every
/// successful check records the time seen, so a clock moved back is noticed.
/// </summary>
public sealed class LicenceSession(SignedLicenceVerifier verifier, ILicenceStateStore store, string deviceId)
{
	private readonly SemaphoreSlim _gate = new(1, 1);

	public Task<LicenceSessionResult> CheckAsync(CancellationToken cancellationToken) => LockedAsync(async () =>
	{
		var now = DateTimeOffset.UtcNow;
		var (saved, result) = await ReadAsync(now, cancellationToken);
		// No checkpoint is written when nothing is saved, when the clock went back (so
		// LastObservedUtc never moves backwards) or when the licence is invalid; every other
		// status records now as the last time seen.
		return saved is null || result.Status is LicenceSessionStatus.ClockChanged or LicenceSessionStatus.InvalidLicence
			? result
			: await WriteAsync(saved, saved with { LastObservedUtc = now }, result, cancellationToken);
	}, cancellationToken);

	/// <summary>Saves a licence the server issued, only when it verifies for this computer now.</summary>
	public Task<LicenceActivationResult> SaveAsync(ActivationReplyStatus reply, string? signedLicence, CancellationToken cancellationToken) => LockedAsync(async () =>
	{
		var now = DateTimeOffset.UtcNow;
		var (saved, current) = await ReadAsync(now, cancellationToken);
		// A refused request changes nothing on disk and reports the current state together with
		// the server's reply.
		if (reply != ActivationReplyStatus.Accepted) return new LicenceActivationResult(current, reply);
		// A fresh record drops any pending transfer id or Deactivated flag; a null licence becomes
		// empty and fails verification.
		var next = new SavedLicence { SignedLicence = signedLicence ?? string.Empty, LastObservedUtc = now };
		var issued = Evaluate(next, now);
		return issued.CanUseApplication
			? new LicenceActivationResult(await WriteAsync(saved, next, issued, cancellationToken), reply)
			: new LicenceActivationResult(current, ActivationReplyStatus.InvalidResponse);
	}, cancellationToken);

	/// <summary>Locks a paid licence as DeactivationPending before the server is asked; returns the transfer id to send.</summary>
	public Task<(LicenceSessionResult State, string? TransferId)> BeginDeactivationAsync(CancellationToken cancellationToken) => LockedAsync(async () =>
	{
		var now = DateTimeOffset.UtcNow;
		var (saved, current) = await ReadAsync(now, cancellationToken);
		// A retry after a failed request gets the same transfer id back; a pending status means a
		// record was read.
		if (current.Status == LicenceSessionStatus.DeactivationPending) return (current, saved!.PendingTransferId);
		// Only an active paid licence with 0 to 3 transfers used may start; 4 or more, or no count
		// at all, returns a null id.
		if (current.Status != LicenceSessionStatus.PaidActive || current.TransfersUsed is not (>= 0 and < 4)) return (current, null);
		var next = saved! with { PendingTransferId = Guid.NewGuid().ToString("N"), LastObservedUtc = now };
		var pending = await WriteAsync(saved, next, current with { Status = LicenceSessionStatus.DeactivationPending }, cancellationToken);
		// The id is handed out only if the write succeeded; Busy or StorageUnavailable returns
		// null, so nothing is sent.
		return (pending, pending.Status == LicenceSessionStatus.DeactivationPending ? next.PendingTransferId : null);
	}, cancellationToken);

	public Task<LicenceSessionResult> CompleteDeactivationAsync(string transferId, CancellationToken cancellationToken) => LockedAsync(async () =>
	{
		var now = DateTimeOffset.UtcNow;
		var (saved, current) = await ReadAsync(now, cancellationToken);
		return current.Status == LicenceSessionStatus.DeactivationPending && saved!.PendingTransferId == transferId
			? await WriteAsync(saved, saved with { PendingTransferId = null, Deactivated = true, LastObservedUtc = now },
				new LicenceSessionResult(LicenceSessionStatus.Deactivated), cancellationToken)
			: current;
	}, cancellationToken);

	private async Task<(SavedLicence? Saved, LicenceSessionResult Result)> ReadAsync(DateTimeOffset now, CancellationToken cancellationToken)
	{
		try
		{
			var saved = await store.ReadAsync(cancellationToken);
			// An empty store reads as NotActivated.
			return (saved, saved is null ? new LicenceSessionResult(LicenceSessionStatus.NotActivated) : Evaluate(saved, now));
		}
		catch (IOException)
		{
			return (null, new LicenceSessionResult(LicenceSessionStatus.RecoveryRequired));
		}
		catch (UnauthorizedAccessException)
		{
			return (null, new LicenceSessionResult(LicenceSessionStatus.StorageUnavailable));
		}
	}

	private LicenceSessionResult Evaluate(SavedLicence saved, DateTimeOffset now)
	{
		// Checked first: a time before the last recorded one, for example 11:59 after 12:00 was
		// recorded, reports ClockChanged without verifying the licence.
		if (now < saved.LastObservedUtc) return new LicenceSessionResult(LicenceSessionStatus.ClockChanged);
		if (saved.Deactivated) return new LicenceSessionResult(LicenceSessionStatus.Deactivated);
		// A pending transfer id outranks the kind, and only a paid licence becomes PaidActive; any
		// other valid kind reads as a trial.
		return verifier.Verify(saved.SignedLicence, deviceId, now, out var claims) switch
		{
			LicenceValidationStatus.Valid when saved.PendingTransferId is not null => new(LicenceSessionStatus.DeactivationPending, claims!.TransfersUsed),
			LicenceValidationStatus.Valid when claims!.Kind == "paid" => new(LicenceSessionStatus.PaidActive, claims.TransfersUsed),
			LicenceValidationStatus.Valid => new(LicenceSessionStatus.TrialActive, TrialEndsAt: claims!.ExpiresAt),
			LicenceValidationStatus.Expired => new(LicenceSessionStatus.TrialExpired, TrialEndsAt: claims!.ExpiresAt),
			LicenceValidationStatus.ClockChanged => new(LicenceSessionStatus.ClockChanged),
			_ => new(LicenceSessionStatus.InvalidLicence)
		};
	}

	private async Task<LicenceSessionResult> WriteAsync(SavedLicence? current, SavedLicence next, LicenceSessionResult result, CancellationToken cancellationToken)
	{
		// Revision 0 stands for no record. Reading revision 7 writes 8 and passes 7 as the
		// expected revision; a false reply becomes Busy.
		var revision = current?.Revision ?? 0;
		try
		{
			return await store.TryWriteAsync(next with { Revision = revision + 1 }, revision, cancellationToken)
				? result
				: new LicenceSessionResult(LicenceSessionStatus.Busy);
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			return new LicenceSessionResult(LicenceSessionStatus.StorageUnavailable);
		}
	}

	private async Task<T> LockedAsync<T>(Func<Task<T>> action, CancellationToken cancellationToken)
	{
		// If the wait is cancelled, it throws before the gate is held, so there is nothing to
		// release.
		await _gate.WaitAsync(cancellationToken);
		try
		{
			return await action();
		}
		finally
		{
			_gate.Release();
		}
	}
}
