/*
 * Outcomes of a licence request; LicenceSession also reports InvalidResponse when an accepted
 * licence fails verification.
 */
namespace EvvaDex.Core.Licensing;

public enum ActivationReplyStatus
{
	Accepted,
	Missing,
	Rejected,
	DeviceMismatch,
	ServiceUnavailable,
	InvalidResponse
}
