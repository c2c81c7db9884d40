/*
 * Contract for an asynchronous, cancellable podcast search by term.
 */
namespace EvvaDex.Core;

public interface IPodcastDirectory
{
	Task<IReadOnlyList<PodcastDiscovery>> SearchAsync(string term, CancellationToken token);
}
