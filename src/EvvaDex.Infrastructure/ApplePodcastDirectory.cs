/*
 * Searches Apple's podcast service for a term and returns up to fifty shows with their feed
 * addresses. The directory owns its HttpClient and disposes it, even a client passed in.
 */
using System.Text.Json;
using EvvaDex.Core;

namespace EvvaDex.Infrastructure;

/// <summary>Podcast search through Apple's podcast search service.</summary>
public sealed class ApplePodcastDirectory : IPodcastDirectory, IDisposable
{
    private readonly HttpClient _client;
    /// <param name="client">Its BaseAddress is the search service; null uses Apple's.</param>
    public ApplePodcastDirectory(HttpClient? client) => _client = client ?? new HttpClient { BaseAddress = new Uri("https://itunes.apple.com/") };

    public async Task<IReadOnlyList<PodcastDiscovery>> SearchAsync(string term, CancellationToken token)
    {
        // The term is trimmed and escaped; a non-success status throws.
        using var response = await _client.GetAsync("search?media=podcast&entity=podcast&limit=50&term=" + Uri.EscapeDataString(term.Trim()), token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        using var document = await JsonDocument.ParseAsync(stream, default, token).ConfigureAwait(false);
        var shows = new List<PodcastDiscovery>();
        // A reply without a results array throws rather than returning an empty list.
        foreach (var item in document.RootElement.GetProperty("results").EnumerateArray())
        {
            // Results without a string http(s) feedUrl are skipped; a missing collectionName falls
            // back to the feed's host, such as feeds.example.
            if (item.TryGetProperty("feedUrl", out var feed) && feed.ValueKind == JsonValueKind.String
                && Uri.TryCreate(feed.GetString(), UriKind.Absolute, out var uri) && PodcastFeed.IsHttp(uri))
                shows.Add(new(item.TryGetProperty("collectionName", out var name) && name.ValueKind == JsonValueKind.String ? name.GetString()! : uri.Host, uri));
        }
        return shows;
    }

    public void Dispose() => _client.Dispose();
}
