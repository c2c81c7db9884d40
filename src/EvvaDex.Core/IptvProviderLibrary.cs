/*
 * What a provider login loads: live channels, films, series and an account notice.
 */
namespace EvvaDex.Core;

public sealed record IptvProviderLibrary(IptvPlaylist Live, IptvPlaylist Movies, IReadOnlyList<IptvSeries> Series, string Notice);
