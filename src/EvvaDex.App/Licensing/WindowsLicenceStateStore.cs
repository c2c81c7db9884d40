/*
 * Persists one SavedLicence per user as DPAPI-protected JSON in entitlement.bin. Reads treat a
 * missing file or directory as no saved licence, and turn size, decryption, parse or shape
 * problems into IOException. Writes are optimistic: the caller passes the revision it last saw,
 * and the new state must carry the next one. The write goes ahead only if the stored revision
 * still matches, checked under an exclusive lock file. New content goes to a temporary file, is
 * flushed to disk, and then replaces the old file by a move.
 */
using EvvaDex.Core.Licensing;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EvvaDex.App.Licensing;

public sealed class WindowsLicenceStateStore : ILicenceStateStore
{
    /// <summary>
    /// Upper bound for the encrypted file; empty or larger files are refused before any bytes are
    /// read.
    /// </summary>
    private const int MaximumFileBytes = 32 * 1024;
    /// <summary>
    /// Extra entropy for both Protect and Unprotect; the two calls must use the same bytes or
    /// decryption fails.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("EvvaDex.Windows.licence-state.v1");
    private readonly string _directory;
    private readonly string _path;

    public WindowsLicenceStateStore(string directory)
    {
        // Relative paths are rejected, so the location never depends on the current directory.
        if (!Path.IsPathFullyQualified(directory)) throw new ArgumentException("Use an absolute licence-state directory.", nameof(directory));
        _directory = Path.GetFullPath(directory);
        _path = Path.Combine(_directory, "entitlement.bin");
    }

    public static WindowsLicenceStateStore ForCurrentUser() => new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvvaDex", "Licensing"));

    public async Task<SavedLicence?> ReadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await using FileStream file = new(_path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete,
                4096, FileOptions.Asynchronous);
            if (file.Length is <= 0 or > MaximumFileBytes) throw new IOException("Licence state requires recovery.");
            byte[] encrypted = new byte[checked((int)file.Length)];
            await file.ReadExactlyAsync(encrypted, cancellationToken);
            // With CurrentUser scope, only the same Windows user account can unprotect the data.
            byte[] json = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
            try
            {
                SavedLicence? state = JsonSerializer.Deserialize<SavedLicence>(json);
                // A null result or a state without a valid shape counts as corruption; the
                // plaintext is zeroed either way.
                return state is not null && state.HasValidShape ? state : throw new IOException("Licence state requires recovery.");
            }
            finally { CryptographicOperations.ZeroMemory(json); }
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
        catch (CryptographicException exception) { throw new IOException("Licence state requires recovery.", exception); }
        catch (JsonException exception) { throw new IOException("Licence state requires recovery.", exception); }
    }

    public async Task<bool> TryWriteAsync(SavedLicence state, long expectedRevision, CancellationToken cancellationToken = default)
    {
        // For example, expectedRevision 4 requires state.Revision 5; long.MaxValue is refused
        // because the next revision would overflow.
        if (expectedRevision < 0 || expectedRevision == long.MaxValue || state.Revision != expectedRevision + 1 || !state.HasValidShape)
            throw new ArgumentException("Invalid licence checkpoint.", nameof(state));
        Directory.CreateDirectory(_directory);
        await using FileStream writeLock = await OpenWriteLockAsync(cancellationToken);
        SavedLicence? current = await ReadAsync(cancellationToken);
        // A missing file counts as revision 0, so the first write passes 0 with state.Revision 1.
        // A mismatch means another writer got there first, and the method returns false instead of
        // throwing.
        if ((current?.Revision ?? 0) != expectedRevision) return false;
        // A stored checkpoint's observation time may not be later than the new one's.
        if (current is not null && current.LastObservedUtc > state.LastObservedUtc)
            throw new IOException("A licence checkpoint cannot move backwards.");
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(state);
        byte[] encrypted;
        try { encrypted = ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser); }
        catch (CryptographicException exception) { throw new IOException("Licence state could not be protected.", exception); }
        finally { CryptographicOperations.ZeroMemory(json); }
        // The temporary file uses a random name in the same directory as the target.
        string temporaryPath = Path.Combine(_directory, "entitlement-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            await using (FileStream temporary = new(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                4096, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await temporary.WriteAsync(encrypted, cancellationToken);
                await temporary.FlushAsync(cancellationToken);
                // Flush(true) forces operating-system buffers to disk before the move.
                temporary.Flush(flushToDisk: true);
            }
            cancellationToken.ThrowIfCancellationRequested();
            // The overwrite flag replaces any existing entitlement file.
            File.Move(temporaryPath, _path, overwrite: true);
            return true;
        }
        finally { try { File.Delete(temporaryPath); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }

    /// <summary>
    /// Retries an exclusive open every 50 ms; after 30 failed attempts the IOException propagates.
    /// The returned stream holds the lock until it is disposed.
    /// </summary>
    private async Task<FileStream> OpenWriteLockAsync(CancellationToken cancellationToken)
    {
        string path = Path.Combine(_directory, "entitlement.lock");
        for (int attempt = 0; ; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (attempt < 30) { await Task.Delay(50, cancellationToken); }
        }
    }
}
