/*
 * Opens a login address in the user's default browser through the shell. Any launch failure
 * becomes a LoginException with code browser_unavailable.
 */
using System.Diagnostics;
using Titan.Core;

namespace Titan.Desktop;
internal sealed class SystemLoginBrowser : ILoginBrowser {
    public void Open(Uri address) {
        try { Process.Start(new ProcessStartInfo(address.AbsoluteUri) {UseShellExecute = true})?.Dispose(); } catch (Exception exception) { throw new LoginException("Der Standardbrowser konnte nicht geöffnet werden. Bitte in Windows einen Standardbrowser festlegen und erneut anmelden.", exception, "browser_unavailable"); }
    }
}
