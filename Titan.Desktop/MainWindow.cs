/*
 * Hosts the Blazor UI in a WebView2 control inside a WPF window and controls how it shuts down.
 * The constructor sizes the window to the work area, locks down the browser and registers
 * PlatoonApp, which hands back a disposable through OnReady. The first close is cancelled, cleanup
 * runs with a ten-second limit, and only then is the window closed again and the application shut
 * down.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Forms.Integration;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using Titan.UI;

namespace Titan.Desktop;

internal sealed class MainWindow : Window {
    private readonly BlazorWebView view;
    private readonly WindowsFormsHost browserHost;
    private IAsyncDisposable? rootComponent;
    private readonly ServiceProvider services;
    private readonly AppDiagnostics diagnostics;
    private bool closing;
    private bool closed;

    public MainWindow(ServiceProvider services, AppPaths paths, AppDiagnostics diagnostics, Action markStopping) {
        this.services = services;
        this.diagnostics = diagnostics;
        Title = "TITAN Platoon Manager";
        try { Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Assets/Titan.ico")); } catch (Exception exception) when (exception is FileFormatException or IOException or NotSupportedException) { diagnostics.Record("WindowIcon", exception); }
        // Each size is capped by the work area; for example, on a 1366x728 area the window opens
        // at 1366x728 with minimums of 1240x728.
        Width = Math.Min(1440, SystemParameters.WorkArea.Width); Height = Math.Min(980, SystemParameters.WorkArea.Height); MinWidth = Math.Min(1240, SystemParameters.WorkArea.Width); MinHeight = Math.Min(740, SystemParameters.WorkArea.Height);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(24, 27, 26));
        view = new BlazorWebView {
            HostPage = "wwwroot/index.html",
            Services = services,
            Dock = System.Windows.Forms.DockStyle.Fill,
            BackColor = System.Drawing.Color.FromArgb(24, 27, 26)
        };
        browserHost = new WindowsFormsHost { Child = view };
        // Keeps the browser's profile data in AppPaths.Browser.
        view.BlazorWebViewInitializing += (_, args) => args.UserDataFolder = paths.Browser;
        view.BlazorWebViewInitialized += (_, args) => {
            diagnostics.Event("Window.WebView.ClassicInitialized");
            args.WebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            args.WebView.CoreWebView2.Settings.IsZoomControlEnabled = false;
            args.WebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            // Popups are marked handled and every permission request is denied, so pages cannot
            // open new windows or gain permissions.
            args.WebView.CoreWebView2.NewWindowRequested += (_, request) => request.Handled = true;
            args.WebView.CoreWebView2.PermissionRequested += (_, request) => request.State = CoreWebView2PermissionState.Deny;
        };
        view.UrlLoading += (_, args) => {
            // Any link not meant for the WebView is cancelled and logged instead of being opened
            // elsewhere.
            if (args.UrlLoadingStrategy != UrlLoadingStrategy.OpenInWebView) {
                args.UrlLoadingStrategy = UrlLoadingStrategy.CancelLoad;
                diagnostics.Record("BlockedNavigation", new InvalidOperationException());
            }
        };
        view.RootComponents.Add(new RootComponent("#app", typeof(PlatoonApp), new Dictionary<string, object?> {["OnReady"] = new Action<IAsyncDisposable>(component => rootComponent = component)}));

        Content = browserHost;
        // The browser host is collapsed while the window is minimized and shown again on restore.
        StateChanged += (_, _) => { browserHost.Visibility = WindowState == WindowState.Minimized ? Visibility.Collapsed : Visibility.Visible; diagnostics.Event("Window.State." + WindowState); };
        // markStopping is attached before CloseAsync, so the stopping signal is set before cleanup
        // starts, even on the cancelled first close.
        Closing += (_, _) => markStopping();
        Closing += CloseAsync;
    }

    public void BringToFront() {
        if (closing) return;
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Show();
        Activate();
    }

    private async void CloseAsync(object? sender, CancelEventArgs args) {
        // There are three cases: closed lets the final Close() through; closing cancels repeated
        // requests while cleanup runs; otherwise cleanup starts. Errors and the timeout are
        // logged, and the finally block closes the window either way.
        if (closed) return;
        args.Cancel = true;
        if (closing) return;
        closing = true;
        IsEnabled = false;
        Title = "TITAN wird beendet …";
        try {
            await CleanupAsync().WaitAsync(TimeSpan.FromSeconds(10));
        } catch (Exception exception) {
            diagnostics.Record("CloseWindow", exception);
        } finally {
            closed = true;
            Close();
            System.Windows.Application.Current.Shutdown();
        }
    }

    private async Task CleanupAsync() {
        try {
            Task cleanup = Task.CompletedTask;
            // rootComponent stays null until PlatoonApp calls OnReady; in that case only the host
            // and the services are disposed.
            if (rootComponent is not null)
                // Blazor-Dispose muss auf dem WebView-Dispatcher laufen; 10-Sekunden-Timeout bleibt außenliegend.
                await view.TryDispatchAsync(_ => cleanup = rootComponent.DisposeAsync().AsTask());
            await cleanup;
        } finally {
            // The nested finally disposes the service provider even if disposing the host throws.
            try { browserHost.Dispose(); } finally { await services.DisposeAsync(); }
        }
    }
}
