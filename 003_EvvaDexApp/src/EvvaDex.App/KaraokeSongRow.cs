using EvvaDex.Core.Media;

namespace EvvaDex.App;

public sealed record KaraokeSongRow(MediaItem Media, string Title, string Artist, string Format);
