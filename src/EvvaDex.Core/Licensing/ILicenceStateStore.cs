/*
 * Contract to read the saved licence and write it back only against an expected revision,
 * reporting success as a bool.
 */
namespace EvvaDex.Core.Licensing;

public interface ILicenceStateStore
{
	Task<SavedLicence?> ReadAsync(CancellationToken cancellationToken = default);

	Task<bool> TryWriteAsync(
		SavedLicence state,
		long expectedRevision,
		CancellationToken cancellationToken = default);
}
