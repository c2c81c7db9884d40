/*
 * A provider series entry: id, name, group and an optional poster address.
 */
namespace EvvaDex.Core;

public sealed record IptvSeries(string Id, string Name, string Group, Uri? Poster);
