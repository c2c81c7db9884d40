/*
 * Persistence contract behind a database file path. It covers catalogue items by library folder,
 * key-value settings, per-album artwork overrides, the play queue and named playlists. Queue and
 * playlists share the QueueEntry shape, so the same entries can move between them.
 */
using System.Collections.Generic;
using EvvaDex.Core.Licensing;
using EvvaDex.Core.Media;
using EvvaDex.Core.Queue;

namespace EvvaDex.Core.Storage;

public interface IEvvaDexStore
{
	string DatabasePath { get; }

	void Initialize();

	IReadOnlyList<MediaItem> LoadCatalogue();

	IReadOnlyList<string> LoadLibraryFolders();

	IReadOnlyList<LibraryFolderInfo> LoadLibraryFolderInfo();

	/// <summary>
	/// Takes the library root together with the items scanned under it.
	/// </summary>
	void SaveScan(string libraryRoot, IReadOnlyCollection<MediaItem> scannedItems);

	/// <summary>
	/// Returns an int count for the forgotten folder.
	/// </summary>
	int ForgetLibraryFolder(string libraryRoot);

	string? GetSetting(string key);

	/// <summary>
	/// Accepts null as a value.
	/// </summary>
	void SetSetting(string key, string? value);

	string? GetArtworkOverride(string albumKey);

	IReadOnlyDictionary<string, string> LoadArtworkOverrides();

	void SetArtworkOverride(string albumKey, string artworkPath);

	/// <summary>
	/// Returns a bool telling whether an override was removed.
	/// </summary>
	bool RemoveArtworkOverride(string albumKey);

	IReadOnlyList<QueueEntry> LoadQueue();

	void SaveQueue(IReadOnlyList<QueueEntry> entries);

	IReadOnlyList<string> LoadPlaylistNames();

	void SavePlaylist(string name, IReadOnlyList<QueueEntry> entries);

	IReadOnlyList<QueueEntry> LoadPlaylist(string name);
}
