namespace EvvaDex.Core.Licensing;

public interface ILicenceActivation
{
	/// <summary>Checks the saved licence on this computer only; sends nothing.</summary>
	Task<LicenceSessionResult> CheckAsync(CancellationToken cancellationToken);

	Task<LicenceActivationResult> StartTrialAsync(CancellationToken cancellationToken);

	Task<LicenceActivationResult> ActivateAsync(string code, CancellationToken cancellationToken);
}
