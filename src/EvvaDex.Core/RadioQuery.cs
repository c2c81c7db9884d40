/*
 * A station search: optional country, genre and text, plus an offset that defaults to 0.
 */
namespace EvvaDex.Core;

public sealed record RadioQuery(string? CountryCode, string? Genre, string? Search, int Offset = 0);
