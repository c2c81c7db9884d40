/*
 * A named category filter value with its number of stations.
 */
namespace EvvaDex.Core;

public sealed record RadioCategory(string Name, string Value, int StationCount);
