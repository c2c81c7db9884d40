/*
 * Three IPTV presentation choices, each pinned to an explicit numeric value.
 */
namespace EvvaDex.App;

internal enum IptvPresentationMode
{
    Preview = 0,
    PrimaryFullscreen = 1,
    External = 2
}
