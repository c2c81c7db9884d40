namespace EvvaDex.Core.Licensing;

/// <summary>A licence request's outcome; RequestStatus is null when no request was sent.</summary>
public sealed record LicenceActivationResult(LicenceSessionResult Licence, ActivationReplyStatus? RequestStatus = null);
