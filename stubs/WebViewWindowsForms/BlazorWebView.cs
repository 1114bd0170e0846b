// Stand-in for the BlazorWebView control of Microsoft.AspNetCore.Components.WebView.WindowsForms, which
// the package registry here does not serve. It holds only the members Titan.Desktop uses and renders
// nothing: it starts no WebView2 and runs no Blazor renderer, so its events are never raised. Where the
// registry serves the real package, the package replaces this project. The core registration comes from
// the real Microsoft.AspNetCore.Components.WebView package.
using System.Collections.ObjectModel;
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.AspNetCore.Components.WebView.WindowsForms;

public class BlazorWebView : Control
{
    public string? HostPage { get; set; }
    public IServiceProvider Services { get; set; } = null!;
    public Collection<RootComponent> RootComponents { get; } = [];
    public event EventHandler<BlazorWebViewInitializingEventArgs>? BlazorWebViewInitializing;
    public event EventHandler<BlazorWebViewInitializedEventArgs>? BlazorWebViewInitialized;
    public event EventHandler<UrlLoadingEventArgs>? UrlLoading;

    /// <summary>Without a renderer there is nothing to dispatch to, so no work item runs.</summary>
    public Task<bool> TryDispatchAsync(Action<IServiceProvider> workItem) => Task.FromResult(false);
}

public class RootComponent(string selector, Type componentType, IDictionary<string, object?>? parameters)
{
    public string Selector { get; } = selector;
    public Type ComponentType { get; } = componentType;
    public IDictionary<string, object?>? Parameters { get; } = parameters;
}

public class BlazorWebViewInitializingEventArgs : EventArgs
{
    public string? UserDataFolder { get; set; }
}

public class BlazorWebViewInitializedEventArgs : EventArgs
{
    public Microsoft.Web.WebView2.WinForms.WebView2 WebView { get; internal set; } = null!;
}

public static class BlazorWebViewServiceCollectionExtensions
{
    public static IServiceCollection AddWindowsFormsBlazorWebView(this IServiceCollection services) => services.AddBlazorWebView();
}
