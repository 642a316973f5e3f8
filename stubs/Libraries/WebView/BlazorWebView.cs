// Stand-in for Microsoft.AspNetCore.Components.WebView.Maui (not served): plain types so that
// MauiProgram and App compile. The UI is served by the web host in stubs/Host instead.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

public static class BlazorWebViewServiceCollectionExtensions
{
    public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services) => services;
}

public class BlazorWebView : View
{
    public string? HostPage { get; set; }
    public IList<RootComponent> RootComponents { get; } = new List<RootComponent>();
}

public class RootComponent
{
    public string? Selector { get; set; }
    public Type? ComponentType { get; set; }
    public IDictionary<string, object?>? Parameters { get; set; }
}
