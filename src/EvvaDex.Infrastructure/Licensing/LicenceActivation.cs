/*
 * Coordinates the local LicenceSession with the HttpLicenceIssuer: each action first reads the
 * local state, asks the server only when that state allows it, and hands the server's reply back
 * to the session to record. Refused or malformed requests return the current state without any
 * network call.
 */
using EvvaDex.Core.Licensing;

namespace EvvaDex.Infrastructure.Licensing;

/// <summary>The activation window's licence requests: checks stay on this computer, the rest ask the licence server.</summary>
public sealed class LicenceActivation(LicenceSession session, HttpLicenceIssuer issuer, string deviceId)
    : ILicenceActivation, ILicenceTransferActivation
{
    public Task<LicenceSessionResult> CheckAsync(CancellationToken cancellationToken) => session.CheckAsync(cancellationToken);

    public async Task<LicenceActivationResult> StartTrialAsync(CancellationToken cancellationToken)
    {
        var state = await session.CheckAsync(cancellationToken);
        // A trial is requested only from NotActivated.
        if (state.Status != LicenceSessionStatus.NotActivated) return new LicenceActivationResult(state);
        var (reply, licence) = await issuer.StartTrialAsync(deviceId, cancellationToken);
        return await session.SaveAsync(reply, licence, cancellationToken);
    }

    public async Task<LicenceActivationResult> ActivateAsync(string code, CancellationToken cancellationToken)
    {
        var state = await session.CheckAsync(cancellationToken);
        // A malformed code, or a state outside these four, returns the state unchanged without
        // contacting the server.
        if (ActivationCode.Normalize(code) is not { } normalized || state.Status is not (LicenceSessionStatus.NotActivated
                or LicenceSessionStatus.TrialActive or LicenceSessionStatus.TrialExpired or LicenceSessionStatus.Deactivated))
            return new LicenceActivationResult(state);
        var (reply, licence) = await issuer.ActivateAsync(normalized, deviceId, cancellationToken);
        return await session.SaveAsync(reply, licence, cancellationToken);
    }

    public async Task<LicenceActivationResult> DeactivateAsync(string code, CancellationToken cancellationToken)
    {
        if (ActivationCode.Normalize(code) is not { } normalized)
            return new LicenceActivationResult(await session.CheckAsync(cancellationToken));
        // Works in two phases: the session first issues a transfer id, and a null id means
        // deactivation cannot start.
        var (state, transferId) = await session.BeginDeactivationAsync(cancellationToken);
        if (transferId is null) return new LicenceActivationResult(state);
        var reply = await issuer.DeactivateAsync(normalized, deviceId, transferId, cancellationToken);
        // Only an Accepted reply completes the local deactivation; otherwise the state from before
        // the request is returned together with the reply.
        return new LicenceActivationResult(
            reply == ActivationReplyStatus.Accepted ? await session.CompleteDeactivationAsync(transferId, cancellationToken) : state,
            reply);
    }
}
