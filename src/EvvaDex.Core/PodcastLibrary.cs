/*
 * Holds podcast settings, shows, followed ids and per-episode progress, saved and restored as JSON
 * of its public properties.
 */
using System.Text.Json;

namespace EvvaDex.Core;

public sealed class PodcastLibrary
{
	public double Speed { get; set; } = 1;
	public string? DownloadFolder { get; set; }
	public List<PodcastShow> Shows { get; init; } = [];
	public HashSet<string> Following { get; init; } = [];
	public Dictionary<string, PodcastProgress> Progress { get; init; } = [];

	/// <summary>Empty text gives a new library; unreadable text throws, so the caller can keep the saved data.</summary>
	public static PodcastLibrary Restore(string json) =>
		string.IsNullOrWhiteSpace(json) ? new() : JsonSerializer.Deserialize<PodcastLibrary>(json) ?? new();

	public string Serialize() => JsonSerializer.Serialize(this);

	public PodcastProgress State(string id)
	{
		// Creates and stores an empty entry on first use, so even a lookup adds one, and changes
		// made through it are kept.
		if (!Progress.TryGetValue(id, out var state)) Progress[id] = state = new();
		return state;
	}

	public void Record(string id, double seconds, double duration, bool finished)
	{
		var state = State(id);
		state.Seconds = seconds;
		state.Duration = duration;
		// Played only ever turns on; a later unfinished record leaves it set.
		state.Played |= finished;
	}

	public void Update(PodcastShow show)
	{
		// A show with a known Id is replaced in place, keeping its position; a new show goes last.
		var index = Shows.FindIndex(s => s.Id == show.Id);
		if (index >= 0) Shows[index] = show;
		else Shows.Add(show);
	}
}
