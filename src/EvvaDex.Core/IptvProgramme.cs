/*
 * A guide entry with a local time range and a progress from 0 to 1; a zero or negative length
 * gives 0.
 */
namespace EvvaDex.Core;

public sealed record IptvProgramme(string Title, DateTimeOffset Start, DateTimeOffset End, string Category, string Description)
{
	public string LocalTime => $"{Start.ToLocalTime():t}–{End.ToLocalTime():t}";

	public double Progress(DateTimeOffset now) => End <= Start ? 0 : Math.Clamp((now - Start) / (End - Start), 0, 1);
}
