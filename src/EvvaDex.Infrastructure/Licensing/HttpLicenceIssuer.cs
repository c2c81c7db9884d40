/*
 * Wraps the licence server behind three typed methods that all go through SendAsync, which turns
 * every outcome into an ActivationReplyStatus and an optional licence string. The server address
 * is read once at construction, and the instance owns its HttpClient until Dispose.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using EvvaDex.Core.Licensing;

namespace EvvaDex.Infrastructure.Licensing;

/// <summary>
/// Asks the licence server (address from the EVVADEX_LICENCE_SERVER environment variable) for a trial, an activation
/// or a deactivation: POST JSON {action, deviceId, code?, transferId?}, reply {status, licence?}.
/// Without an http(s) address every request is refused as ServiceUnavailable and nothing is sent.
/// </summary>
public sealed class HttpLicenceIssuer : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase names, enums travel as their names, and a null Code or
    /// TransferId is left out, so a trial posts only action and deviceId.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly Uri? _server;

    public HttpLicenceIssuer()
    {
        var address = Environment.GetEnvironmentVariable("EVVADEX_LICENCE_SERVER");
        _server = Uri.TryCreate(address, UriKind.Absolute, out var server) && server.Scheme is "http" or "https" ? server : null;
    }

    public Task<(ActivationReplyStatus Status, string? Licence)> StartTrialAsync(string deviceId, CancellationToken cancellationToken) =>
        SendAsync(new Request("trial", deviceId), cancellationToken);

    public Task<(ActivationReplyStatus Status, string? Licence)> ActivateAsync(string code, string deviceId, CancellationToken cancellationToken) =>
        SendAsync(new Request("activate", deviceId, code), cancellationToken);

    public async Task<ActivationReplyStatus> DeactivateAsync(string code, string deviceId, string transferId, CancellationToken cancellationToken) =>
        (await SendAsync(new Request("deactivate", deviceId, code, transferId), cancellationToken)).Status;

    public void Dispose() => _http.Dispose();

    private async Task<(ActivationReplyStatus Status, string? Licence)> SendAsync(Request request, CancellationToken cancellationToken)
    {
        if (_server is null) return (ActivationReplyStatus.ServiceUnavailable, null);
        try
        {
            using var response = await _http.PostAsJsonAsync(_server, request, JsonOptions, cancellationToken);
            // A 5xx status means the server cannot answer; any other status, 4xx included, is read
            // as a normal reply, so a 403 with {"status":"Rejected"} yields Rejected.
            if ((int)response.StatusCode >= 500) return (ActivationReplyStatus.ServiceUnavailable, null);
            var reply = await response.Content.ReadFromJsonAsync<Reply>(JsonOptions, cancellationToken);
            // Enum.IsDefined also turns away numeric statuses with no enum member; a missing
            // status gives InvalidResponse.
            return reply?.Status is { } status && Enum.IsDefined(status) ? (status, reply.Licence) : (ActivationReplyStatus.InvalidResponse, null);
        }
        catch (HttpRequestException)
        {
            return (ActivationReplyStatus.ServiceUnavailable, null);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached on the client timeout, when the caller's token is not set; a real
            // cancellation propagates.
            return (ActivationReplyStatus.ServiceUnavailable, null);
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            // Malformed JSON or a body the JSON reader cannot handle.
            return (ActivationReplyStatus.InvalidResponse, null);
        }
    }

    private sealed record Request(string Action, string DeviceId, string? Code = null, string? TransferId = null);

    private sealed record Reply(ActivationReplyStatus? Status, string? Licence);
}
