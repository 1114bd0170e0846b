/*
 * Builds the .ics text for an event, asks for a target path through a save dialog on the UI
 * thread, and writes the file there; false means no dialog could be shown or the user cancelled.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using Titan.Core;

namespace Titan.Desktop;

/// <summary>Benutzergesteuerter .ics-Export ausschließlich im Windows-Layer.</summary>
internal sealed class WindowsCalendarExport(TimeProvider clock) : ICalendarExport
{
    public async Task<bool> SaveAsync(PlatoonEvent item)
    {
        var content = CalendarFile.Create(item, clock.GetUtcNow());
        var app = Application.Current ?? throw new InvalidOperationException("Das App-Fenster ist nicht verfügbar.");
        var target = await app.Dispatcher.InvokeAsync(() =>
        {
            var owner = app.MainWindow;
            // Without a visible main window to own the dialog there is no prompt; null flows out
            // and SaveAsync returns false without writing.
            if (owner == null || !owner.IsVisible) return null;
            var dialog = new SaveFileDialog
            {
                Title = "Termin als Kalenderdatei speichern",
                Filter = "Kalenderdatei (*.ics)|*.ics",
                DefaultExt = ".ics",
                AddExtension = true,
                OverwritePrompt = true,
                FileName = "TITAN-Termin-" + item.LocalStart.ToString("yyyy-MM-dd",
                    CultureInfo.InvariantCulture) + ".ics"
            };
            return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
        }, DispatcherPriority.Background);
        if (target is null) return false;
        // UTF8Encoding(false) writes the text without a byte-order mark.
        await File.WriteAllTextAsync(target, content, new UTF8Encoding(false));
        return true;
    }
}
