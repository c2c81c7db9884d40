/*
 * Contract for cancellable radio station and category lookups, each taking a refresh flag.
 */
namespace EvvaDex.Core;

public interface IRadioDirectory
{
	Task<IReadOnlyList<RadioStation>> StationsAsync(RadioQuery query, bool refresh, CancellationToken token);

	Task<IReadOnlyList<RadioCategory>> CategoriesAsync(bool countries, bool refresh, CancellationToken token);
}
