/*
 * Tells web feed addresses apart; IsAbsoluteUri comes first because reading Scheme on a relative
 * Uri throws.
 */
namespace EvvaDex.Core;

public static class PodcastFeed
{
	public static bool IsHttp(Uri uri) => uri.IsAbsoluteUri && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
}
