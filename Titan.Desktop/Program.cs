using System.Net.Http;
using System.Text.Json;
using System.Windows;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Titan.Core;
using Titan.Hosting;

namespace Titan.Desktop;

/// <summary>The settings file beside the program: website links and the update manifest.</summary>
internal sealed record DesktopSettings(AppLinks Links, UpdateOptions Updates);

internal static class Program {
    [STAThread]
    public static int Main() {
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // Everything runs in Startup, on the WPF dispatcher thread that SingleInstance checks.
        app.Startup += async (_, _) => { if (!await StartAsync(app)) app.Shutdown(); };
        return app.Run();
    }

    private static async Task<bool> StartAsync(Application app) {
        try { Maintenance.Check(); } catch (MaintenanceException exception) { Fail(exception.Message); return false; }
        var paths = new AppPaths();
        var diagnostics = new AppDiagnostics(paths);
        paths.Initialize(diagnostics);

        MainWindow? window = null;
        var instance = new SingleInstance(() => app.Dispatcher.BeginInvoke(() => window?.BringToFront()));
        app.Exit += (_, _) => instance.Dispose();
        // A second start hands over to the first window; while the first is stopping, it waits for it.
        if (!instance.IsFirst && !(instance.IsStopping && await instance.WaitForExitAsync(TimeSpan.FromSeconds(15), CancellationToken.None))) {
            instance.Activate();
            return false;
        }

        DesktopSettings settings;
        try {
            settings = JsonSerializer.Deserialize<DesktopSettings>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "titan-settings.json"))) ?? throw new InvalidDataException();
            // Validates the links first, then the host page's image sources against them.
            HostPagePolicy.ValidateImages(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "wwwroot", "index.html")), settings.Links);
        } catch (Exception exception) when (exception is InvalidOperationException or IOException or JsonException or InvalidDataException) {
            diagnostics.Record("Settings", exception);
            Fail(exception is InvalidOperationException ? exception.Message : "Die App-Konfiguration konnte nicht gelesen werden. Bitte TITAN neu installieren.");
            return false;
        }

        var services = new ServiceCollection();
        services.AddSingleton<IAppDiagnostics>(diagnostics).AddSingleton<IDiagnosticSnapshot>(diagnostics);
        services.AddLogging(logging => logging.ClearProviders().AddProvider(diagnostics));
        services.AddSingleton<ISessionStorage>(new ProtectedSessionStorage(paths, diagnostics));
        services.AddSingleton<ILoginBrowser, SystemLoginBrowser>();
        services.AddSingleton<ICalendarExport, WindowsCalendarExport>();
        services.AddSingleton<ISetupLauncher, WindowsSetupLauncher>();
        services.AddTitanServices(settings.Links, settings.Updates, paths.Root, Path.Combine(paths.Temporary, "Updates"));
        services.AddHttpClient("WebViewBootstrapper", client => client.Timeout = TimeSpan.FromMinutes(1));
        services.AddWindowsFormsBlazorWebView();
        var provider = services.BuildServiceProvider();

        if (!await WebViewRuntime.EnsureAsync(paths, diagnostics, provider.GetRequiredService<IHttpClientFactory>())) {
            await provider.DisposeAsync();
            return false;
        }
        window = new MainWindow(provider, paths, diagnostics, instance.MarkStopping);
        app.MainWindow = window;
        window.Show();
        return true;
    }

    private static void Fail(string message) => MessageBox.Show(message, "TITAN", MessageBoxButton.OK, MessageBoxImage.Error);
}
