/*
 * Launches the setup executable through the shell, then queues closing the main window on the UI
 * dispatcher; if no process is started, it throws before closing anything.
 */
using System.Windows;
using Titan.Core;

namespace Titan.Desktop;

/// <summary>Startet das Windows-Setup und beendet TITAN kontrolliert.</summary>
internal sealed class WindowsSetupLauncher : ISetupLauncher
{
    public void Start(string setupPath)
    {
        var info = new System.Diagnostics.ProcessStartInfo(setupPath) { UseShellExecute = true };
        using var process = System.Diagnostics.Process.Start(info)
            ?? throw new InvalidOperationException("Das Setup konnte nicht gestartet werden.");
        Application.Current.Dispatcher.BeginInvoke(() => Application.Current.MainWindow?.Close());
    }
}
