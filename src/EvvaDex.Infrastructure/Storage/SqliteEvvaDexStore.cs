/*
 * Persists a media library in one SQLite file: scanned media grouped by library folder, the play
 * queue, named playlists, key/value settings and per-album artwork overrides. Each public method
 * opens its own connection through OpenConnection, runs its statements and disposes the connection
 * before returning, so no connection is shared between calls. Initialize must run before the other
 * methods, because it creates the tables and adds any missing MediaItems columns. Scans come in
 * through SaveScan and go out through LoadCatalogue. Queue and playlist rows keep their own copy
 * of title, path, kind and availability, and on load they are joined back to MediaItems by file
 * path to pick up tag fields, with ReadQueueEntry decoding both result shapes.
 */
using EvvaDex.Core.Media;
using EvvaDex.Core.Queue;
using EvvaDex.Core.Storage;
using Microsoft.Data.Sqlite;

namespace EvvaDex.Infrastructure.Storage;

/// <summary>
/// A small local store for library configuration and catalogue state.
/// </summary>
public sealed class SqliteEvvaDexStore : IEvvaDexStore
{
    /// <summary>
    /// Built once in the constructor and reused by OpenConnection for every new connection.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>
    /// Only resolves the path and builds the connection string; no file is touched until Initialize
    /// or another method opens a connection.
    /// </summary>
    public SqliteEvvaDexStore(string databasePath)
    {
        // Rejects null, empty or whitespace-only paths before any path resolution.
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        // Resolved against the current directory at construction, so a relative path keeps
        // pointing at the same file even if the working directory changes later.
        DatabasePath = Path.GetFullPath(databasePath);
        // ReadWriteCreate lets the first open create the database file when it is missing; shared
        // cache lets connections opened in this process share one page cache.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = DatabasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared
        }.ToString();
    }

    /// <summary>
    /// Absolute path; Initialize creates its parent directory.
    /// </summary>
    public string DatabasePath { get; }

    /// <summary>
    /// Idempotent: every CREATE uses IF NOT EXISTS, so calling it on an existing database leaves
    /// the data in place. It must run before any other method reads or writes, because they assume
    /// these tables exist.
    /// </summary>
    public void Initialize()
    {
        // The null-forgiving operator relies on DatabasePath being an absolute file path, whose
        // directory name is null only for a filesystem root.
        Directory.CreateDirectory(Path.GetDirectoryName(DatabasePath)!);

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // WAL journal mode is stored in the database file itself, so it persists for later
        // connections. Path-like keys use COLLATE NOCASE, so 'D:/Music' and 'd:/music' are one
        // folder and one media row. PlaylistItems cascade-delete with their playlist, which only
        // takes effect because OpenConnection turns foreign keys on.
        command.CommandText = """
        PRAGMA journal_mode = WAL;

        CREATE TABLE IF NOT EXISTS LibraryFolders (
            Path TEXT PRIMARY KEY COLLATE NOCASE,
            AddedUtc TEXT NOT NULL,
            LastScannedUtc TEXT NOT NULL
        );

        CREATE TABLE IF NOT EXISTS MediaItems (
            FilePath TEXT PRIMARY KEY COLLATE NOCASE,
            Title TEXT NOT NULL,
            Kind INTEGER NOT NULL,
            CompanionFilePath TEXT NULL,
            LibraryRoot TEXT NOT NULL COLLATE NOCASE,
            IsAvailable INTEGER NOT NULL,
            LastSeenUtc TEXT NOT NULL,
            TaggedTitle TEXT NULL,
            Artist TEXT NULL,
            AlbumTitle TEXT NULL,
            AlbumArtist TEXT NULL,
            Genre TEXT NULL,
            TrackNumber INTEGER NULL,
            DiscNumber INTEGER NULL,
            Year INTEGER NULL,
            ArtworkPath TEXT NULL
        );

        CREATE INDEX IF NOT EXISTS IX_MediaItems_Title ON MediaItems (Title COLLATE NOCASE);
        CREATE INDEX IF NOT EXISTS IX_MediaItems_LibraryRoot ON MediaItems (LibraryRoot COLLATE NOCASE);

        CREATE TABLE IF NOT EXISTS QueueEntries (
            Id TEXT PRIMARY KEY,
            Position INTEGER NOT NULL,
            Title TEXT NOT NULL,
            FilePath TEXT NOT NULL,
            Kind INTEGER NOT NULL,
            CompanionFilePath TEXT NULL,
            IsAvailable INTEGER NOT NULL,
            SingerName TEXT NULL,
            RequestedUtc TEXT NOT NULL
        );

        CREATE TABLE IF NOT EXISTS Playlists (
            Id TEXT PRIMARY KEY,
            Name TEXT NOT NULL UNIQUE COLLATE NOCASE,
            CreatedUtc TEXT NOT NULL,
            UpdatedUtc TEXT NOT NULL
        );

        CREATE TABLE IF NOT EXISTS PlaylistItems (
            PlaylistId TEXT NOT NULL,
            Position INTEGER NOT NULL,
            Title TEXT NOT NULL,
            FilePath TEXT NOT NULL,
            Kind INTEGER NOT NULL,
            CompanionFilePath TEXT NULL,
            IsAvailable INTEGER NOT NULL,
            SingerName TEXT NULL,
            RequestedUtc TEXT NOT NULL,
            PRIMARY KEY (PlaylistId, Position),
            FOREIGN KEY (PlaylistId) REFERENCES Playlists(Id) ON DELETE CASCADE
        );

        CREATE TABLE IF NOT EXISTS AppSettings (
            Key TEXT PRIMARY KEY COLLATE NOCASE,
            Value TEXT NOT NULL
        );

        CREATE TABLE IF NOT EXISTS ArtworkOverrides (
            AlbumKey TEXT PRIMARY KEY COLLATE NOCASE,
            ArtworkPath TEXT NOT NULL,
            UpdatedUtc TEXT NOT NULL
        );
        """;
        command.ExecuteNonQuery();
        // Runs after the CREATE batch because CREATE TABLE IF NOT EXISTS leaves an already
        // existing MediaItems table unchanged; this step adds any tag column such a table lacks.
        EnsureMetadataSchema(connection);
    }

    /// <summary>
    /// Returns every catalogue row, available or not, sorted case-insensitively by title with file
    /// path breaking ties, so two items with the same title keep a stable order.
    /// </summary>
    public IReadOnlyList<MediaItem> LoadCatalogue()
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // This column order is the ordinal layout ReadMediaItem expects. Genre comes last at
        // ordinal 13 rather than in its table position, so adding or moving a column means
        // changing both places.
        command.CommandText = """
        SELECT
            Title,
            FilePath,
            Kind,
            CompanionFilePath,
            IsAvailable,
            TaggedTitle,
            Artist,
            AlbumTitle,
            AlbumArtist,
            TrackNumber,
            DiscNumber,
            Year,
            ArtworkPath,
            Genre
        FROM MediaItems
        ORDER BY Title COLLATE NOCASE, FilePath COLLATE NOCASE;
        """;

        using var reader = command.ExecuteReader();
        var items = new List<MediaItem>();
        while (reader.Read())
        {
            items.Add(ReadMediaItem(reader));
        }

        return items;
    }

    /// <summary>
    /// Paths come back as SaveScan stored them, that is as full paths, ordered case-insensitively.
    /// </summary>
    public IReadOnlyList<string> LoadLibraryFolders()
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Path FROM LibraryFolders ORDER BY Path COLLATE NOCASE;";

        using var reader = command.ExecuteReader();
        var folders = new List<string>();
        while (reader.Read())
        {
            folders.Add(reader.GetString(0));
        }

        return folders;
    }

    /// <summary>
    /// Lists each library folder with its added and last-scanned times, the number of catalogue
    /// rows under it and how many of those are available.
    /// </summary>
    public IReadOnlyList<LibraryFolderInfo> LoadLibraryFolderInfo()
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // The LEFT JOIN keeps folders that have no media rows; COUNT of m.FilePath skips the
        // all-null joined row, so such a folder reports 0 items and, through the CASE and
        // COALESCE, 0 available. Example: a folder with 10 rows of which 3 are marked unavailable
        // yields 10 and 7.
        command.CommandText = """
        SELECT
            f.Path,
            f.AddedUtc,
            f.LastScannedUtc,
            COUNT(m.FilePath),
            COALESCE(SUM(CASE WHEN m.IsAvailable = 1 THEN 1 ELSE 0 END), 0)
        FROM LibraryFolders f
        LEFT JOIN MediaItems m ON m.LibraryRoot = f.Path COLLATE NOCASE
        GROUP BY f.Path, f.AddedUtc, f.LastScannedUtc
        ORDER BY f.Path COLLATE NOCASE;
        """;

        using var reader = command.ExecuteReader();
        var folders = new List<LibraryFolderInfo>();
        while (reader.Read())
        {
            // Dates were written with the round-trip 'O' format, so Parse restores the same
            // instant and offset.
            folders.Add(new LibraryFolderInfo(
                reader.GetString(0),
                DateTimeOffset.Parse(reader.GetString(1)),
                DateTimeOffset.Parse(reader.GetString(2)),
                reader.GetInt32(3),
                reader.GetInt32(4)));
        }

        return folders;
    }

    /// <summary>
    /// Records one folder's scan in a single transaction: the folder row is created or its
    /// LastScannedUtc bumped, every existing row under the root is marked unavailable, then each
    /// scanned item is upserted as available. Rows missing from scannedItems therefore stay in the
    /// catalogue with IsAvailable 0 instead of being deleted, and an empty collection marks the
    /// whole folder unavailable. If any statement throws, the transaction is disposed without
    /// Commit and nothing is kept.
    /// </summary>
    public void SaveScan(string libraryRoot, IReadOnlyCollection<MediaItem> scannedItems)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(libraryRoot);
        ArgumentNullException.ThrowIfNull(scannedItems);

        // Normalising here makes the stored root match the key ForgetLibraryFolder computes with
        // the same call.
        var root = Path.GetFullPath(libraryRoot);
        // One timestamp for the whole scan, used for the folder's LastScannedUtc and each item's
        // LastSeenUtc, so they compare equal.
        var now = DateTimeOffset.UtcNow.ToString("O");

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();

        using (var folderCommand = connection.CreateCommand())
        {
            folderCommand.Transaction = transaction;
            // For a new path both timestamps are now; for an existing path only LastScannedUtc
            // changes, keeping the original AddedUtc.
            folderCommand.CommandText = """
            INSERT INTO LibraryFolders (Path, AddedUtc, LastScannedUtc)
            VALUES ($path, $now, $now)
            ON CONFLICT(Path) DO UPDATE SET LastScannedUtc = excluded.LastScannedUtc;
            """;
            folderCommand.Parameters.AddWithValue("$path", root);
            folderCommand.Parameters.AddWithValue("$now", now);
            folderCommand.ExecuteNonQuery();
        }

        // Must run before the item loop: it clears availability for everything under the root, and
        // the upserts below set it back to 1 only for files found in this scan. Example: stored
        // rows A, B, C and a scan of A and C leave B with IsAvailable 0.
        using (var markMissingCommand = connection.CreateCommand())
        {
            markMissingCommand.Transaction = transaction;
            markMissingCommand.CommandText = """
            UPDATE MediaItems SET IsAvailable = 0 WHERE LibraryRoot = $root;
            """;
            markMissingCommand.Parameters.AddWithValue("$root", root);
            markMissingCommand.ExecuteNonQuery();
        }

        // A file path already stored under another root moves to this one, since the conflict
        // update overwrites LibraryRoot.
        foreach (var item in scannedItems)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // On insert every tag field comes from the item. On conflict the tag fields are
            // replaced only when $metadataReadSucceeded is 1, so a failed tag read keeps the
            // stored tags. ArtworkPath differs: a non-null new path always wins; otherwise a
            // successful read clears it and a failed read keeps it. Example: stored art X and new
            // art null gives X after a failed read, NULL after a successful one.
            command.CommandText = """
            INSERT INTO MediaItems
                (FilePath, Title, Kind, CompanionFilePath, LibraryRoot, IsAvailable, LastSeenUtc,
                 TaggedTitle, Artist, AlbumTitle, AlbumArtist, TrackNumber, DiscNumber, Year, ArtworkPath, Genre)
            VALUES
                ($filePath, $title, $kind, $companionFilePath, $libraryRoot, 1, $lastSeenUtc,
                 $taggedTitle, $artist, $albumTitle, $albumArtist, $trackNumber, $discNumber, $year, $artworkPath, $genre)
            ON CONFLICT(FilePath) DO UPDATE SET
                Title = excluded.Title,
                Kind = excluded.Kind,
                CompanionFilePath = excluded.CompanionFilePath,
                LibraryRoot = excluded.LibraryRoot,
                IsAvailable = 1,
                LastSeenUtc = excluded.LastSeenUtc,
                TaggedTitle = CASE WHEN $metadataReadSucceeded = 1 THEN excluded.TaggedTitle ELSE MediaItems.TaggedTitle END,
                Artist = CASE WHEN $metadataReadSucceeded = 1 THEN excluded.Artist ELSE MediaItems.Artist END,
                AlbumTitle = CASE WHEN $metadataReadSucceeded = 1 THEN excluded.AlbumTitle ELSE MediaItems.AlbumTitle END,
                AlbumArtist = CASE WHEN $metadataReadSucceeded = 1 THEN excluded.AlbumArtist ELSE MediaItems.AlbumArtist END,
                Genre = CASE WHEN $metadataReadSucceeded = 1 THEN excluded.Genre ELSE MediaItems.Genre END,
                TrackNumber = CASE WHEN $metadataReadSucceeded = 1 THEN excluded.TrackNumber ELSE MediaItems.TrackNumber END,
                DiscNumber = CASE WHEN $metadataReadSucceeded = 1 THEN excluded.DiscNumber ELSE MediaItems.DiscNumber END,
                Year = CASE WHEN $metadataReadSucceeded = 1 THEN excluded.Year ELSE MediaItems.Year END,
                ArtworkPath = CASE
                    WHEN excluded.ArtworkPath IS NOT NULL THEN excluded.ArtworkPath
                    WHEN $metadataReadSucceeded = 1 THEN NULL
                    ELSE MediaItems.ArtworkPath
                END;
            """;

            // A new command and parameter set for each item; $metadataReadSucceeded is referenced
            // only in the conflict clause.
            command.Parameters.AddWithValue("$filePath", item.FilePath);
            command.Parameters.AddWithValue("$title", item.Title);
            command.Parameters.AddWithValue("$kind", (int)item.Kind);
            // Nullable values go through DBNull so a missing value binds as SQL NULL.
            command.Parameters.AddWithValue("$companionFilePath", (object?)item.CompanionFilePath ?? DBNull.Value);
            command.Parameters.AddWithValue("$libraryRoot", root);
            command.Parameters.AddWithValue("$lastSeenUtc", now);
            command.Parameters.AddWithValue("$taggedTitle", DbValue(item.TaggedTitle));
            command.Parameters.AddWithValue("$artist", DbValue(item.Artist));
            command.Parameters.AddWithValue("$albumTitle", DbValue(item.AlbumTitle));
            command.Parameters.AddWithValue("$albumArtist", DbValue(item.AlbumArtist));
            command.Parameters.AddWithValue("$genre", DbValue(item.Genre));
            command.Parameters.AddWithValue("$trackNumber", DbValue(item.TrackNumber));
            command.Parameters.AddWithValue("$discNumber", DbValue(item.DiscNumber));
            command.Parameters.AddWithValue("$year", DbValue(item.Year));
            command.Parameters.AddWithValue("$artworkPath", DbValue(item.ArtworkPath));
            // Bound as 0 or 1 so the CASE tests in the SQL compare against the integer 1.
            command.Parameters.AddWithValue("$metadataReadSucceeded", item.MetadataReadSucceeded ? 1 : 0);
            command.ExecuteNonQuery();
        }

        // Without this call, disposing the transaction discards the folder, availability and item
        // changes together.
        transaction.Commit();
    }

    /// <summary>
    /// Deletes the folder and all its catalogue rows in one transaction and returns how many media
    /// rows were removed. Queue and playlist rows live in separate tables and are not touched;
    /// afterwards their tag fields load as null because the join finds no catalogue row.
    /// </summary>
    public int ForgetLibraryFolder(string libraryRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(libraryRoot);
        var root = Path.GetFullPath(libraryRoot);

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();

        int removedCount;
        using (var removeMediaCommand = connection.CreateCommand())
        {
            removeMediaCommand.Transaction = transaction;
            // COLLATE NOCASE lets a root passed with different letter case still match the stored
            // rows.
            removeMediaCommand.CommandText = "DELETE FROM MediaItems WHERE LibraryRoot = $root COLLATE NOCASE;";
            removeMediaCommand.Parameters.AddWithValue("$root", root);
            // The affected-row count of this delete becomes the return value; the folder delete's
            // count is ignored.
            removedCount = removeMediaCommand.ExecuteNonQuery();
        }

        using (var removeFolderCommand = connection.CreateCommand())
        {
            removeFolderCommand.Transaction = transaction;
            removeFolderCommand.CommandText = "DELETE FROM LibraryFolders WHERE Path = $root COLLATE NOCASE;";
            removeFolderCommand.Parameters.AddWithValue("$root", root);
            removeFolderCommand.ExecuteNonQuery();
        }

        transaction.Commit();
        return removedCount;
    }

    /// <summary>
    /// Keys are trimmed and compared case-insensitively, matching the NOCASE primary key, so '
    /// Theme ' and 'theme' read the same setting. ExecuteScalar yields null when no row matches,
    /// and the as cast then returns null for a missing key.
    /// </summary>
    public string? GetSetting(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Value FROM AppSettings WHERE Key = $key COLLATE NOCASE;";
        command.Parameters.AddWithValue("$key", key.Trim());
        return command.ExecuteScalar() as string;
    }

    /// <summary>
    /// Inserts or overwrites the value for the trimmed key. An empty string is an accepted value;
    /// only null is rejected. A key differing only in case overwrites the existing row, which keeps
    /// its first spelling because only Value is updated.
    /// </summary>
    public void SetSetting(string key, string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentNullException.ThrowIfNull(value);

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
        INSERT INTO AppSettings (Key, Value)
        VALUES ($key, $value)
        ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value;
        """;
        command.Parameters.AddWithValue("$key", key.Trim());
        command.Parameters.AddWithValue("$value", value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Same lookup rules as GetSetting: trimmed, case-insensitive key, null when absent.
    /// </summary>
    public string? GetArtworkOverride(string albumKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(albumKey);

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT ArtworkPath FROM ArtworkOverrides WHERE AlbumKey = $albumKey COLLATE NOCASE;";
        command.Parameters.AddWithValue("$albumKey", albumKey.Trim());
        return command.ExecuteScalar() as string;
    }

    public IReadOnlyDictionary<string, string> LoadArtworkOverrides()
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT AlbumKey, ArtworkPath FROM ArtworkOverrides ORDER BY AlbumKey COLLATE NOCASE;";
        using var reader = command.ExecuteReader();
        // The case-insensitive comparer mirrors the NOCASE key column so lookups agree with
        // GetArtworkOverride; if two stored keys fold to one under this comparer, the row later in
        // the sort order wins through the indexer.
        var overrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
        {
            overrides[reader.GetString(0)] = reader.GetString(1);
        }

        return overrides;
    }

    /// <summary>
    /// Upserts the artwork path for an album key; on conflict the path and UpdatedUtc are replaced.
    /// The path is stored absolute, resolved against the current directory, and nothing checks that
    /// the file exists.
    /// </summary>
    public void SetArtworkOverride(string albumKey, string artworkPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(albumKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(artworkPath);

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
        INSERT INTO ArtworkOverrides (AlbumKey, ArtworkPath, UpdatedUtc)
        VALUES ($albumKey, $artworkPath, $updatedUtc)
        ON CONFLICT(AlbumKey) DO UPDATE SET
            ArtworkPath = excluded.ArtworkPath,
            UpdatedUtc = excluded.UpdatedUtc;
        """;
        command.Parameters.AddWithValue("$albumKey", albumKey.Trim());
        command.Parameters.AddWithValue("$artworkPath", Path.GetFullPath(artworkPath));
        command.Parameters.AddWithValue("$updatedUtc", DateTimeOffset.UtcNow.ToString("O"));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns true only when a row was deleted, false for a key with no override.
    /// </summary>
    public bool RemoveArtworkOverride(string albumKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(albumKey);

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM ArtworkOverrides WHERE AlbumKey = $albumKey COLLATE NOCASE;";
        command.Parameters.AddWithValue("$albumKey", albumKey.Trim());
        return command.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Returns the queue in stored Position order. Title, path, kind, companion path and
    /// availability come from the queue row as saved, while tag fields come from the current
    /// catalogue row with the same path, matched case-insensitively; an entry whose file is no
    /// longer catalogued gets null tags.
    /// </summary>
    public IReadOnlyList<QueueEntry> LoadQueue()
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // Ordinals 0 to 7 are queue columns and 8 to 16 tag columns, the layout ReadQueueEntry
        // reads; LoadPlaylist produces the same layout.
        command.CommandText = """
        SELECT
            q.Id,
            q.Title,
            q.FilePath,
            q.Kind,
            q.CompanionFilePath,
            q.IsAvailable,
            q.SingerName,
            q.RequestedUtc,
            m.TaggedTitle,
            m.Artist,
            m.AlbumTitle,
            m.AlbumArtist,
            m.TrackNumber,
            m.DiscNumber,
            m.Year,
            m.ArtworkPath,
            m.Genre
        FROM QueueEntries q
        LEFT JOIN MediaItems m ON m.FilePath = q.FilePath COLLATE NOCASE
        ORDER BY q.Position;
        """;

        using var reader = command.ExecuteReader();
        var entries = new List<QueueEntry>();
        while (reader.Read())
        {
            entries.Add(ReadQueueEntry(reader));
        }

        return entries;
    }

    /// <summary>
    /// Replaces the whole stored queue in one transaction: every row is deleted, then the entries
    /// are inserted, so a later LoadQueue returns them in this order. An empty list leaves the
    /// queue empty. Id is the primary key, so two entries with the same Id make an insert throw
    /// and, without Commit, the earlier delete is rolled back too.
    /// </summary>
    public void SaveQueue(IReadOnlyList<QueueEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();

        using (var clear = connection.CreateCommand())
        {
            clear.Transaction = transaction;
            clear.CommandText = "DELETE FROM QueueEntries;";
            clear.ExecuteNonQuery();
        }

        // Position is the loop index, not a value from the entry, so stored positions run from 0
        // to Count-1 with no gaps.
        for (var i = 0; i < entries.Count; i++)
        {
            using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = """
            INSERT INTO QueueEntries
                (Id, Position, Title, FilePath, Kind, CompanionFilePath, IsAvailable, SingerName, RequestedUtc)
            VALUES
                ($id, $position, $title, $filePath, $kind, $companionFilePath, $isAvailable, $singerName, $requestedUtc);
            """;
            AddQueueParameters(insert, entries[i], i);
            insert.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    /// <summary>
    /// Names are returned as stored: trimmed, with the casing used when the playlist was first
    /// created.
    /// </summary>
    public IReadOnlyList<string> LoadPlaylistNames()
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT Name FROM Playlists ORDER BY Name COLLATE NOCASE;";
        using var reader = command.ExecuteReader();
        var names = new List<string>();
        while (reader.Read())
        {
            names.Add(reader.GetString(0));
        }

        return names;
    }

    /// <summary>
    /// Creates or replaces a playlist by trimmed, case-insensitive name in one transaction. An
    /// existing playlist keeps its Id, stored name and CreatedUtc, gets a new UpdatedUtc and has
    /// its items fully replaced; a new one gets a fresh Id. Entry Ids are not stored, and
    /// LoadPlaylist generates new ones.
    /// </summary>
    public void SavePlaylist(string name, IReadOnlyList<QueueEntry> entries)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(entries);

        var playlistName = name.Trim();
        var now = DateTimeOffset.UtcNow.ToString("O");

        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();

        string playlistId;
        using (var select = connection.CreateCommand())
        {
            select.Transaction = transaction;
            select.CommandText = "SELECT Id FROM Playlists WHERE Name = $name COLLATE NOCASE;";
            select.Parameters.AddWithValue("$name", playlistName);
            // Looked up before the upsert because the upsert's conflict clause does not return the
            // existing Id, and the PlaylistItems rows below must use the Id actually stored.
            playlistId = select.ExecuteScalar() as string ?? Guid.NewGuid().ToString("D");
        }

        using (var upsert = connection.CreateCommand())
        {
            upsert.Transaction = transaction;
            // The conflict target is Name, so for an existing playlist the bound $id is not
            // written; it already equals the looked-up Id.
            upsert.CommandText = """
            INSERT INTO Playlists (Id, Name, CreatedUtc, UpdatedUtc)
            VALUES ($id, $name, $now, $now)
            ON CONFLICT(Name) DO UPDATE SET UpdatedUtc = excluded.UpdatedUtc;
            """;
            upsert.Parameters.AddWithValue("$id", playlistId);
            upsert.Parameters.AddWithValue("$name", playlistName);
            upsert.Parameters.AddWithValue("$now", now);
            upsert.ExecuteNonQuery();
        }

        // Clearing first prevents primary-key clashes on (PlaylistId, Position) with the previous
        // contents.
        using (var clear = connection.CreateCommand())
        {
            clear.Transaction = transaction;
            clear.CommandText = "DELETE FROM PlaylistItems WHERE PlaylistId = $playlistId;";
            clear.Parameters.AddWithValue("$playlistId", playlistId);
            clear.ExecuteNonQuery();
        }

        // Item rows go in after the playlist row exists, since foreign keys are enforced on every
        // connection and each PlaylistItems row needs its parent.
        for (var i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = """
            INSERT INTO PlaylistItems
                (PlaylistId, Position, Title, FilePath, Kind, CompanionFilePath, IsAvailable, SingerName, RequestedUtc)
            VALUES
                ($playlistId, $position, $title, $filePath, $kind, $companionFilePath, $isAvailable, $singerName, $requestedUtc);
            """;
            insert.Parameters.AddWithValue("$playlistId", playlistId);
            // Position is the list index, so LoadPlaylist's ORDER BY restores the given order.
            insert.Parameters.AddWithValue("$position", i);
            insert.Parameters.AddWithValue("$title", entry.Media.Title);
            insert.Parameters.AddWithValue("$filePath", entry.Media.FilePath);
            insert.Parameters.AddWithValue("$kind", (int)entry.Media.Kind);
            insert.Parameters.AddWithValue("$companionFilePath", (object?)entry.Media.CompanionFilePath ?? DBNull.Value);
            insert.Parameters.AddWithValue("$isAvailable", entry.Media.IsAvailable ? 1 : 0);
            insert.Parameters.AddWithValue("$singerName", (object?)entry.SingerName ?? DBNull.Value);
            insert.Parameters.AddWithValue("$requestedUtc", entry.RequestedAt.ToString("O"));
            insert.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    /// <summary>
    /// Returns the named playlist's entries in saved order, or an empty list when no playlist has
    /// that name. Tag fields are joined from the current catalogue as in LoadQueue.
    /// </summary>
    public IReadOnlyList<QueueEntry> LoadPlaylist(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // PlaylistItems stores no entry Id, so the first column builds a fresh random identifier
        // per row in the 8-4-4-4-12 hex layout of a version-4 UUID, which Guid.Parse in
        // ReadQueueEntry accepts. Each load therefore yields new Ids for the same items. The
        // remaining columns follow LoadQueue's ordinal layout.
        command.CommandText = """
        SELECT
            lower(hex(randomblob(4))) || '-' || lower(hex(randomblob(2))) || '-4' ||
            substr(lower(hex(randomblob(2))), 2) || '-' ||
            substr('89ab', abs(random()) % 4 + 1, 1) || substr(lower(hex(randomblob(2))), 2) || '-' ||
            lower(hex(randomblob(6))) AS GeneratedId,
            pi.Title,
            pi.FilePath,
            pi.Kind,
            pi.CompanionFilePath,
            pi.IsAvailable,
            pi.SingerName,
            pi.RequestedUtc,
            m.TaggedTitle,
            m.Artist,
            m.AlbumTitle,
            m.AlbumArtist,
            m.TrackNumber,
            m.DiscNumber,
            m.Year,
            m.ArtworkPath,
            m.Genre
        FROM PlaylistItems pi
        INNER JOIN Playlists p ON p.Id = pi.PlaylistId
        LEFT JOIN MediaItems m ON m.FilePath = pi.FilePath COLLATE NOCASE
        WHERE p.Name = $name COLLATE NOCASE
        ORDER BY pi.Position;
        """;
        command.Parameters.AddWithValue("$name", name.Trim());

        using var reader = command.ExecuteReader();
        var entries = new List<QueueEntry>();
        while (reader.Read())
        {
            entries.Add(ReadQueueEntry(reader));
        }

        return entries;
    }

    /// <summary>
    /// Adds each tag column MediaItems lacks and raises user_version to 3, all in one transaction
    /// so a failure leaves no partial change. The columns are added as nullable, so existing rows
    /// read back with null tags.
    /// </summary>
    private static void EnsureMetadataSchema(SqliteConnection connection)
    {
        using var transaction = connection.BeginTransaction();
        EnsureColumn(connection, transaction, "MediaItems", "TaggedTitle", "TEXT NULL");
        EnsureColumn(connection, transaction, "MediaItems", "Artist", "TEXT NULL");
        EnsureColumn(connection, transaction, "MediaItems", "AlbumTitle", "TEXT NULL");
        EnsureColumn(connection, transaction, "MediaItems", "AlbumArtist", "TEXT NULL");
        EnsureColumn(connection, transaction, "MediaItems", "Genre", "TEXT NULL");
        EnsureColumn(connection, transaction, "MediaItems", "TrackNumber", "INTEGER NULL");
        EnsureColumn(connection, transaction, "MediaItems", "DiscNumber", "INTEGER NULL");
        EnsureColumn(connection, transaction, "MediaItems", "Year", "INTEGER NULL");
        EnsureColumn(connection, transaction, "MediaItems", "ArtworkPath", "TEXT NULL");

        using var versionCommand = connection.CreateCommand();
        versionCommand.Transaction = transaction;
        versionCommand.CommandText = "PRAGMA user_version;";
        var schemaVersion = Convert.ToInt32(versionCommand.ExecuteScalar());
        // The version is only raised, never lowered, so a file already at a higher version keeps
        // it.
        if (schemaVersion < 3)
        {
            versionCommand.CommandText = "PRAGMA user_version = 3;";
            versionCommand.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    private static void EnsureColumn(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string tableName,
        string columnName,
        string declaration)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "PRAGMA table_info(\"" + tableName + "\");";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Ordinal 1 of table_info is the column name.
            if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        using var alter = connection.CreateCommand();
        alter.Transaction = transaction;
        // Runs on the shared transaction, so it commits or rolls back together with the version
        // update.
        alter.CommandText = $"ALTER TABLE \"{tableName}\" ADD COLUMN \"{columnName}\" {declaration};";
        alter.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns an opened connection that the caller owns and must dispose.
    /// </summary>
    private SqliteConnection OpenConnection()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA foreign_keys = ON; PRAGMA busy_timeout = 5000;";
        command.ExecuteNonQuery();
        return connection;
    }

    /// <summary>
    /// Reads LoadCatalogue's column layout; IsAvailable is true only for the stored integer 1.
    /// </summary>
    private static MediaItem ReadMediaItem(SqliteDataReader reader)
    {
        return new MediaItem(
            reader.GetString(0),
            reader.GetString(1),
            (MediaKind)reader.GetInt32(2),
            reader.IsDBNull(3) ? null : reader.GetString(3),
            reader.GetInt32(4) == 1)
        {
            TaggedTitle = NullableString(reader, 5),
            Artist = NullableString(reader, 6),
            AlbumTitle = NullableString(reader, 7),
            AlbumArtist = NullableString(reader, 8),
            TrackNumber = NullableInt32(reader, 9),
            DiscNumber = NullableInt32(reader, 10),
            Year = NullableInt32(reader, 11),
            ArtworkPath = NullableString(reader, 12),
            Genre = NullableString(reader, 13)
        };
    }

    /// <summary>
    /// Decodes the shared layout of LoadQueue and LoadPlaylist: ordinal 0 is a Guid string, 1 to 5
    /// the stored media fields, 6 the singer, 7 the request time, 8 to 16 the catalogue tags, all
    /// null when the LEFT JOIN found no match. Guid.Parse and DateTimeOffset.Parse throw when a
    /// stored value cannot be parsed.
    /// </summary>
    private static QueueEntry ReadQueueEntry(SqliteDataReader reader)
    {
        return new QueueEntry(
            Guid.Parse(reader.GetString(0)),
            new MediaItem(
                reader.GetString(1),
                reader.GetString(2),
                (MediaKind)reader.GetInt32(3),
                reader.IsDBNull(4) ? null : reader.GetString(4),
                reader.GetInt32(5) == 1)
            {
                TaggedTitle = NullableString(reader, 8),
                Artist = NullableString(reader, 9),
                AlbumTitle = NullableString(reader, 10),
                AlbumArtist = NullableString(reader, 11),
                TrackNumber = NullableInt32(reader, 12),
                DiscNumber = NullableInt32(reader, 13),
                Year = NullableInt32(reader, 14),
                ArtworkPath = NullableString(reader, 15),
                Genre = NullableString(reader, 16)
            },
            reader.IsDBNull(6) ? null : reader.GetString(6),
            DateTimeOffset.Parse(reader.GetString(7)));
    }

    /// <summary>
    /// Binds SaveQueue's insert parameters; the names must match the placeholders in that SQL. The
    /// timestamp uses the 'O' format that ReadQueueEntry parses back.
    /// </summary>
    private static void AddQueueParameters(SqliteCommand command, QueueEntry entry, int position)
    {
        command.Parameters.AddWithValue("$id", entry.Id.ToString("D"));
        command.Parameters.AddWithValue("$position", position);
        command.Parameters.AddWithValue("$title", entry.Media.Title);
        command.Parameters.AddWithValue("$filePath", entry.Media.FilePath);
        command.Parameters.AddWithValue("$kind", (int)entry.Media.Kind);
        command.Parameters.AddWithValue("$companionFilePath", (object?)entry.Media.CompanionFilePath ?? DBNull.Value);
        command.Parameters.AddWithValue("$isAvailable", entry.Media.IsAvailable ? 1 : 0);
        command.Parameters.AddWithValue("$singerName", (object?)entry.SingerName ?? DBNull.Value);
        command.Parameters.AddWithValue("$requestedUtc", entry.RequestedAt.ToString("O"));
    }

    /// <summary>
    /// Maps SQL NULL to null; otherwise reads the stored text.
    /// </summary>
    private static string? NullableString(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);

    /// <summary>
    /// Integer counterpart, used for track, disc and year.
    /// </summary>
    private static int? NullableInt32(SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetInt32(ordinal);

    /// <summary>
    /// Turns null into DBNull so AddWithValue binds SQL NULL; non-null values pass through boxed
    /// and unchanged.
    /// </summary>
    private static object DbValue(object? value) => value ?? DBNull.Value;
}
