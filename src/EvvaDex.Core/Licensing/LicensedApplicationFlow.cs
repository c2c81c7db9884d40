namespace EvvaDex.Core.Licensing;

/// <summary>
/// The licence gate around the player: the activation window until use is allowed (or Exit), then the player;
/// after access was lost or licence management was asked for, round again.
/// </summary>
public sealed class LicensedApplicationFlow(ILicenceActivation activation)
{
	public async Task RunAsync(
		Func<CancellationToken, Task<bool>> showActivation,
		Func<LicenceAccessMonitor, CancellationToken, Task> runPlayer)
	{
		var manage = false;
		while (true)
		{
			// The state is checked again on every round, so the player only starts from a fresh
			// check.
			var state = await activation.CheckAsync(CancellationToken.None);
			if (manage || !state.CanUseApplication)
			{
				// False from the activation window means Exit, which ends the whole flow.
				if (!await showActivation(CancellationToken.None)) return;
				manage = false;
				continue;
			}

			using var monitor = new LicenceAccessMonitor(activation, state);
			await runPlayer(monitor, CancellationToken.None);
			// Closing the player with access intact and no management request ends the flow.
			if (!monitor.AccessLost && !monitor.ManagementRequested) return;
			manage = monitor.ManagementRequested;
		}
	}
}
