/*
 * Contract taking a root folder path and returning a read-only list of MediaItem.
 */
using EvvaDex.Core.Media;

namespace EvvaDex.Core.Catalogue;

public interface IMediaCatalogueScanner
{
	IReadOnlyList<MediaItem> Scan(string rootFolder);
}
