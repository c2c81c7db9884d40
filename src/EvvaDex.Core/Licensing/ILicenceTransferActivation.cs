/*
 * Deactivates a licence, given its code, and returns the resulting licence state.
 */
namespace EvvaDex.Core.Licensing;

public interface ILicenceTransferActivation
{
	Task<LicenceActivationResult> DeactivateAsync(string code, CancellationToken cancellationToken);
}
