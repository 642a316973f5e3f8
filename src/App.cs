using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Maui.Controls;

namespace ZalmeVan.MauiConfigurator;

/// <summary>
/// The MAUI application: one window whose page hosts the Blazor UI from wwwroot/index.html.
/// </summary>
public class App : Application
{
    protected override Window CreateWindow(IActivationState? activationState)
    {
        var webView = new BlazorWebView { HostPage = "wwwroot/index.html" };
        webView.RootComponents.Add(new RootComponent { Selector = "#app", ComponentType = typeof(Components.Routes) });
        return new Window(new ContentPage { Content = webView }) { Title = "BRATETO Configurator" };
    }
}
