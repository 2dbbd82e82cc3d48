using System.Text.Json;

using DORTEVO.Core.Api;

namespace DORTEVO.Core.Storage;

/// <summary>
/// A tiny JSON document on disk, written atomically, so a half-written file can never be the
/// only copy of a key. With a <see cref="ISecretProtector"/> it is encrypted at rest; on a
/// platform without one it is plain JSON.
/// </summary>
public sealed class JsonFile<T>(string path, ISecretProtector? protector = null) where T : class
{
    /// <summary>
    /// One instance guards one path, so each file on disk should have a single JsonFile owning it.
    /// </summary>
    readonly string _path = path;
    readonly ISecretProtector? _protector = protector;
    /// <summary>
    /// Reads and writes take turns; two instances on the same path would not share this lock.
    /// </summary>
    readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// The document, or <c>null</c> when there is none — or when there is one but it cannot be
    /// read (corrupt, or encrypted with a key that is gone). An unreadable file has to fall
    /// back to starting fresh, or the app would never start again.
    /// </summary>
    public async Task<T?> LoadAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!File.Exists(_path)) return null;
            var bytes = await File.ReadAllBytesAsync(_path, ct).ConfigureAwait(false);
            // A protected file only parses once decrypted; if its key is gone, the
            // CryptographicException ends up as null below.
            if (_protector is not null) bytes = _protector.Unprotect(bytes);
            return JsonSerializer.Deserialize<T>(bytes, ApiTransport.Json);
        }
        catch (Exception e) when (e is JsonException or IOException or System.Security.Cryptography.CryptographicException)
        {
            // Anything else, such as cancellation or denied access, is not caught and still
            // reaches the caller.
            return null;
        }
        finally { _lock.Release(); }
    }

    /// <summary>Writes the document atomically: a temp file swapped into place.</summary>
    public async Task SaveAsync(T value, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(value, ApiTransport.Json);
            if (_protector is not null) bytes = _protector.Protect(bytes);

            // The temp file sits next to the target, so the move below stays a rename within one
            // directory.
            var tmp = _path + ".tmp";
            await using (var file = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None,
                bufferSize: 4096, useAsync: true))
            {
                await file.WriteAsync(bytes, ct).ConfigureAwait(false);
                // The bytes must reach the disk before the swap, or a crash could leave a renamed
                // but empty file.
                file.Flush(flushToDisk: true);
            }
            // The swap replaces the old file in one step, so a reader sees either the old document
            // or the whole new one.
            File.Move(tmp, _path, overwrite: true);
        }
        finally { _lock.Release(); }
    }

    /// <summary>Deletes the document: signing out forgets the session on disk wholesale.</summary>
    public void Delete()
    {
        _lock.Wait();
        try { if (File.Exists(_path)) File.Delete(_path); }
        finally { _lock.Release(); }
    }
}
