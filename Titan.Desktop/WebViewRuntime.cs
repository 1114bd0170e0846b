/*
 * Checks for the WebView2 runtime in the registry and, if it is missing and the user agrees,
 * downloads the bootstrapper over https into a fresh temporary folder, verifies it, runs it
 * silently and checks the registry again. IsInstalled runs both before prompting and after the
 * installer exits, so success means the registry now reports a usable version. A progress window
 * the user cannot close stays up throughout, and the finally block always closes it and tries to
 * remove the temporary files.
 */
using System.IO;
using System.Net.Http;
using System.Windows;

namespace Titan.Desktop;

/// <summary>Prüft die WebView2-Evergreen-Runtime und installiert sie nach Zustimmung des Benutzers.</summary>
internal static class WebViewRuntime
{
    /// <summary>
    /// Reads the same key in the 32-bit view of the machine hive and in the current-user hive, and
    /// either one holding a valid version is enough; a missing key yields null and counts as
    /// absent.
    /// </summary>
    public static bool IsInstalled()
    {
        const string keyPath = @"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
        using var machine = Microsoft.Win32.RegistryKey.OpenBaseKey(
            Microsoft.Win32.RegistryHive.LocalMachine,
            Microsoft.Win32.RegistryView.Registry32);
        using var machineKey = machine.OpenSubKey(keyPath);
        using var userKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath);
        return Valid(machineKey?.GetValue("pv")) || Valid(userKey?.GetValue("pv"));
    }
    private static bool Valid(object? value) =>
        Version.TryParse(value as string, out var version) && version > new Version(0, 0, 0, 0);

    /// <summary>
    /// Returns true when the runtime was already present or is present after installing, and false
    /// on refusal or on any failure, which is recorded and shown to the user.
    /// </summary>
    public static async Task<bool> EnsureAsync(AppPaths paths, AppDiagnostics diagnostics, IHttpClientFactory clients)
    {
        if (IsInstalled()) return true;
        var consent = MessageBox.Show(
            "Für TITAN wird Microsoft WebView2 benötigt. Jetzt von Microsoft herunterladen und installieren? " +
            "Dafür ist Internet erforderlich.", "TITAN – WebView2 installieren",
            MessageBoxButton.YesNo, MessageBoxImage.Information);
        if (consent != MessageBoxResult.Yes) return false;
        var directory = Path.Combine(paths.Temporary, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var installer = Path.Combine(directory, "MicrosoftEdgeWebview2Setup.exe");
        var progress = new Window
        {
            Title = "TITAN – WebView2 wird eingerichtet", Width = 460, Height = 140,
            WindowStartupLocation = WindowStartupLocation.CenterScreen, ResizeMode = ResizeMode.NoResize,
            Content = new System.Windows.Controls.TextBlock
            {
                Text = "WebView2 wird heruntergeladen und installiert.\nBitte warten …",
                Margin = new Thickness(24)
            }
        };
        // Cancelling Closing keeps the user from closing the window mid-install; the handler is
        // removed in finally so that the final Close is not cancelled too.
        var preventClose = new System.ComponentModel.CancelEventHandler((_, args) => args.Cancel = true);
        progress.Closing += preventClose;
        progress.Show();
        try
        {
            using var client = clients.CreateClient("WebViewBootstrapper");
            using var response = await client.GetAsync(
                "https://go.microsoft.com/fwlink/p/?LinkId=2124703",
                HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            // Rejects the download unless the request URI that the response reports uses https.
            if (response.RequestMessage?.RequestUri?.Scheme != "https")
                throw new InvalidDataException("Unsicheres Downloadziel.");
            // The two-minute limit covers only reading the body, not the header request above or
            // the install step.
            using var deadline = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            await using (var input = await response.Content.ReadAsStreamAsync(deadline.Token))
            await using (var output = File.Create(installer))
            {
                var buffer = new byte[81_920]; var total = 0; int read;
                while ((read = await input.ReadAsync(buffer, deadline.Token)) != 0)
                {
                    total += read;
                    // Caps the download at 16 × 1,048,576 = 16,777,216 bytes; the check runs
                    // before the write, so the chunk that crosses the limit is never written.
                    if (total > 16 * 1048576) throw new InvalidDataException("Runtime-Installer unerwartet groß.");
                    await output.WriteAsync(buffer.AsMemory(0, read), deadline.Token);
                }
            }
            // Holding a handle with FileShare.Read stops any other opener from getting write
            // access between verification and launch and while the installer runs.
            using (new FileStream(installer, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                await Task.Run(() => TrustedInstaller.VerifyMicrosoft(installer));
                var info = new System.Diagnostics.ProcessStartInfo(installer, "/silent /install")
                    { UseShellExecute = true };
                using var process = System.Diagnostics.Process.Start(info)
                    ?? throw new System.InvalidOperationException("Installer konnte nicht gestartet werden.");
                // If the installer has not exited within five minutes, WaitAsync throws a
                // TimeoutException, which the catch handles like any other failure.
                await process.WaitForExitAsync().WaitAsync(TimeSpan.FromMinutes(5));
                if (!IsInstalled()) throw new System.InvalidOperationException("WebView2 wurde nicht eingerichtet.");
                return true;
            }
        }
        catch (Exception error)
        {
            diagnostics.Record("InstallWebView2", error);
            MessageBox.Show("WebView2 konnte nicht eingerichtet werden. Bitte Internetverbindung prüfen und TITAN " +
                "erneut starten. Auf verwalteten PCs kann die IT-Freigabe erforderlich sein.",
                "TITAN", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
        finally
        {
            progress.Closing -= preventClose;
            progress.Close();
            // Cleanup errors are ignored, for example when the installer file is still in use
            // after a timeout.
            try { File.Delete(installer); Directory.Delete(directory); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
