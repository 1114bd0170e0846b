/*
 * Keeps one saved session as DPAPI-encrypted JSON in session.bin under the app root. Read returns
 * null instead of throwing for missing, oversized, undecryptable or malformed data, and deletes
 * the file in the last three cases. Write replaces the file through a temporary copy, and Delete
 * removes both.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Titan.Core;

namespace Titan.Desktop;

// DPAPI schützt nur den aktuellen Windows-Benutzer auf diesem Gerät.
internal sealed class ProtectedSessionStorage(AppPaths paths, IAppDiagnostics diagnostics) : ISessionStorage {
    private string FilePath => Path.Combine(paths.Root, "session.bin");

    public SavedSession? Read() {
        try {
            if (!File.Exists(FilePath)) return null;
            var info = new FileInfo(FilePath);
            // A file over 32 KiB (32768 bytes) is treated as corrupt and takes the invalid-data
            // path below, which deletes it.
            if (info.Length > 32 * 1024) throw new InvalidDataException();
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser);
            try {
                return JsonSerializer.Deserialize<SavedSession>(plain) ?? throw new InvalidDataException();
            } finally {
                // The decrypted bytes are wiped whether or not deserializing succeeds.
                CryptographicOperations.ZeroMemory(plain);
            }
        } catch (Exception exception) when (exception is CryptographicException or JsonException or InvalidDataException) {
            diagnostics.Record("SessionStorage.Invalid", exception);
            try { Delete(); } catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { diagnostics.Record("SessionStorage.Cleanup", cleanup); }
            return null;
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
            // Manipulation oder zeitweilige I/O-Sperre darf den Desktop-Start nicht blockieren.
            diagnostics.Record("SessionStorage.Read", exception);
            return null;
        }
    }

    public void Write(SavedSession session) {
        Directory.CreateDirectory(paths.Root);
        var json = JsonSerializer.SerializeToUtf8Bytes(session);
        var temporary = FilePath + ".tmp";
        try {
            var encrypted = ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser);
            // WriteThrough and Flush(true) push the encrypted bytes to disk before the move, so
            // the move installs only a fully written file.
            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) {
                stream.Write(encrypted);
                stream.Flush(true);
            }
            File.Move(temporary, FilePath, true);
        } finally {
            CryptographicOperations.ZeroMemory(json);
            // After a successful move the temporary file is already gone and this delete has
            // nothing to remove; after a failure it clears the partial file.
            try { File.Delete(temporary); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { diagnostics.Record("SessionStorage.TempCleanup", exception); }
        }
    }

    public void Delete() {
        File.Delete(FilePath);
        File.Delete(FilePath + ".tmp");
    }
}
