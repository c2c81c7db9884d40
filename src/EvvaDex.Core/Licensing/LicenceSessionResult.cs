/*
 * A licence status with an optional transfer count and trial end; only TrialActive and PaidActive
 * allow use.
 */
namespace EvvaDex.Core.Licensing;

public sealed record LicenceSessionResult(LicenceSessionStatus Status, int? TransfersUsed = null, DateTimeOffset? TrialEndsAt = null)
{
	public bool CanUseApplication => Status is LicenceSessionStatus.TrialActive or LicenceSessionStatus.PaidActive;
}
