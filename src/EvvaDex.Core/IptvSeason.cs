/*
 * One season of a series: its number and its episodes as playable channels.
 */
namespace EvvaDex.Core;

public sealed record IptvSeason(int Number, IReadOnlyList<IptvChannel> Episodes);
