/*
 * Setup actions: read a snapshot, add a folder, refresh, select and test outputs, save an outcome.
 */
using System.Windows;

namespace EvvaDex.App;

public interface IQuickSetupActions
{
    QuickSetupSnapshot ReadSnapshot();
    Task<string> AddFolderAsync(Window owner, CancellationToken cancellationToken);
    Task RefreshOutputsAsync();
    Task SelectOutputAsync(string identifier);
    Task TestSoundAsync(string identifier, CancellationToken cancellationToken);
    void SaveOutcome(string outcome);
}
