using System;
using System.IO;

namespace EvvaDex.Infrastructure.Storage;

/// <summary>Well-known locations for EvvaDex per-user data.</summary>
public static class AppDataPaths
{
    /// <summary>The local application data folder shared by desktop processes.</summary>
    public static string ApplicationFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvvaDex");

    /// <summary>The SQLite database that contains library metadata.</summary>
    public static string DatabaseFile => Path.Combine(ApplicationFolder, "evvadex.db");

    /// <summary>The root folder for cached artwork.</summary>
    public static string ArtworkFolder => Path.Combine(ApplicationFolder, "Artwork");

    /// <summary>The folder for artwork extracted from media metadata.</summary>
    public static string EmbeddedArtworkFolder => Path.Combine(ArtworkFolder, "embedded");
}
