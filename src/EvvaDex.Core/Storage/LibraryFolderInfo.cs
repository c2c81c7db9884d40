/*
 * A library folder's scan record; 120 items with 115 available means 5 are missing.
 */
namespace EvvaDex.Core.Storage;

public sealed record LibraryFolderInfo(
	string Path,
	DateTimeOffset AddedAt,
	DateTimeOffset LastScannedAt,
	int ItemCount,
	int AvailableItemCount)
{
	public int MissingItemCount => ItemCount - AvailableItemCount;
}
