/*
 * Two status enums: the overall licence session state, and the outcome of validating a licence.
 */
namespace EvvaDex.Core.Licensing;

public enum LicenceSessionStatus
{
	NotActivated,
	TrialActive,
	PaidActive,
	TrialExpired,
	ClockChanged,
	InvalidLicence,
	RecoveryRequired,
	StorageUnavailable,
	ServiceUnavailable,
	Busy,
	DeactivationPending,
	Deactivated
}

public enum LicenceValidationStatus
{
	Valid,
	Invalid,
	WrongComputer,
	Expired,
	ClockChanged
}
