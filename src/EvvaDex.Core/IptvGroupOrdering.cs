namespace EvvaDex.Core;

public static class IptvGroupOrdering
{
	// Live TV keeps the source's line-up order; films and series groups are sorted by name.
	public static IEnumerable<string> Order(IEnumerable<string> groups, bool live)
	{
		// Blank names are dropped, and names differing only by case keep the first spelling seen.
		var distinct = groups.Where(g => !string.IsNullOrWhiteSpace(g)).Distinct(StringComparer.OrdinalIgnoreCase);
		return live ? distinct : distinct.Order(StringComparer.OrdinalIgnoreCase);
	}
}
