/*
 * Gives a test a fresh temporary folder, with a helper that writes files under it and a Dispose
 * that deletes the whole tree.
 */
using Microsoft.Data.Sqlite;

namespace EvvaDex.Tests;

/// <summary>A temporary folder for one test's files, deleted afterwards.</summary>
internal sealed class TempFolder : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("evvadex-tests-").FullName;

    public string File(string relativePath, byte[]? content = null)
    {
        var path = Path.Combine(Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Without content, the file gets the bytes 1, 2, 3.
        System.IO.File.WriteAllBytes(path, content ?? [1, 2, 3]);
        return path;
    }

    public void Dispose()
    {
        // Pooled SQLite connections can keep database files open, so the pools are cleared before
        // the folder is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Root, recursive: true);
    }
}
