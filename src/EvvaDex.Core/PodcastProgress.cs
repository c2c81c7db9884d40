/*
 * An episode's saved download and playback position.
 */
using System.Text.Json.Serialization;

namespace EvvaDex.Core;

public sealed class PodcastProgress
{
	public bool Downloaded { get; set; }
	public string? DownloadRoot { get; set; }
	public DateTimeOffset LastPlayed { get; set; }
	public double Seconds { get; set; }
	public double Duration { get; set; }
	public bool Played { get; set; }

	/// <summary>
	/// Not saved. For example, 90 s into a 2,700 s episode reads "Resume at 0:01:30 of 0:45:00".
	/// </summary>
	[JsonIgnore]
	public string Summary => Played ? "Played"
		: Seconds > 0 ? $"Resume at {TimeSpan.FromSeconds(Seconds):h\\:mm\\:ss}" + (Duration > 0 ? $" of {TimeSpan.FromSeconds(Duration):h\\:mm\\:ss}" : "")
		: "New";
}
