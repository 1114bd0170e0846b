// Stand-in for the URL loading types of Microsoft.AspNetCore.Components.WebView.WindowsForms (see BlazorWebView.cs).
namespace Microsoft.AspNetCore.Components.WebView;

public enum UrlLoadingStrategy { OpenExternally, OpenInWebView, CancelLoad }

public class UrlLoadingEventArgs(Uri url, UrlLoadingStrategy strategy) : EventArgs
{
    public Uri Url { get; } = url;
    public UrlLoadingStrategy UrlLoadingStrategy { get; set; } = strategy;
}
