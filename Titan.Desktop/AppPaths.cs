/*
 * Derives the app's folders under local application data and prepares them at startup. Initialize
 * deletes stale update packages, then copies settings from the Legacy folder once, guarded by a
 * marker file. Maintenance.Check refuses to continue while a named mutex shows that an installer
 * is working.
 */
namespace Titan.Desktop;

internal sealed class AppPaths {
    public string Root { get; }
    public string Browser => Path.Combine(Root, "WebView2");
    public string Logs => Path.Combine(Root, "Logs");
    public string Temporary => Path.Combine(Root, "Temp");
    public string Legacy { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TitanPlatoon", "Prototype");

    public AppPaths() => Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TitanPlatoon", "Manager");

    public void Initialize(AppDiagnostics diagnostics) {
        Directory.CreateDirectory(Root);
        // The loop deletes only .exe files whose name is a dashless 32-hex-digit GUID and whose
        // last write is more than a day old, so other files and recent downloads stay. A failed
        // deletion is logged and the loop continues.
        var updates = Path.Combine(Temporary, "Updates");
        try {
            if (Directory.Exists(updates))
                foreach (var stalePackage in Directory.EnumerateFiles(updates, "*.exe"))
                    if (Guid.TryParseExact(Path.GetFileNameWithoutExtension(stalePackage), "N", out _)
                        && File.GetLastWriteTimeUtc(stalePackage) < DateTime.UtcNow.AddDays(-1))
                        try { File.Delete(stalePackage); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { diagnostics.Record("UpdateCleanup", exception); }
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { diagnostics.Record("UpdateCleanup", exception); }
        var migrationMarker = Path.Combine(Root, "migration-complete");
        if (File.Exists(migrationMarker)) return;
        var migrationComplete = true;
        // Login wird bewusst nicht migriert.
        foreach (var file in new[] { "display-preferences.json" }) {
            var source = Path.Combine(Legacy, file);
            var target = Path.Combine(Root, file);
            // A file already in Root is never overwritten, and a missing legacy file still counts
            // as success.
            try { if (File.Exists(source) && !File.Exists(target)) File.Copy(source, target); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { migrationComplete = false; diagnostics.Record("MigrateProfile", exception); }
        }
        // Ein fehlgeschlagener Kopierschritt darf nicht endgültig als abgeschlossen markiert werden.
        try { if (migrationComplete) File.WriteAllText(migrationMarker, "1"); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { diagnostics.Record("MigrationMarker", exception); }
    }
}

internal static class Maintenance {
    public static void Check() {
        // The mutex is only probed, not acquired: its existence alone means maintenance is
        // running, and the handle is released before throwing.
        if (!Mutex.TryOpenExisting("Local\\TitanPlatoon.Manager.Maintenance", out var mutex)) return;
        mutex.Dispose();
        throw new MaintenanceException();
    }
}

internal sealed class MaintenanceException() : InvalidOperationException("TITAN wird gerade installiert, aktualisiert oder deinstalliert. Bitte warte bis zum Abschluss und starte die App danach erneut.");
