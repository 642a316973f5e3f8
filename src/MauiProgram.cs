using ZalmeVan.MauiConfigurator.Services;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.LifecycleEvents;
using MudBlazor.Services;
#if WINDOWS
using WinRT.Interop;
#endif

namespace ZalmeVan.MauiConfigurator;

/// <summary>
/// Composition root: registers fonts, Blazor, MudBlazor and every shared service, and hooks native
/// window setup on Windows.
/// </summary>
public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
            });

        RegisterServices(builder.Services);

#if WINDOWS
        builder.ConfigureLifecycleEvents(events =>
        {
            events.AddWindows(wndLifecycle =>
            {
                wndLifecycle.OnWindowCreated(window =>
                {
                    var hWnd  = WindowNative.GetWindowHandle(window);
                    var wndId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hWnd);
                    var appWindow = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(wndId);
                    // Native handles are passed to a static method here, before any WindowService
                    // instance is resolved from the container.
                    WindowService.InitializeNative(window, hWnd, appWindow);
                    // Hiding the title bar is queued on the window's dispatcher instead of run
                    // inline, so it happens after window creation finishes.
                    window.DispatcherQueue.TryEnqueue(WindowService.HideTitleBar);
                });
            });
        });
#endif

        return builder.Build();
    }

    /// <summary>
    /// Registers Blazor, MudBlazor and every shared service; the web host calls it as well.
    /// </summary>
    public static void RegisterServices(IServiceCollection services)
    {
        services.AddMauiBlazorWebView();
        services.AddMudServices();
        services.AddSingleton<AppUpdateService>();
        services.AddSingleton<WindowService>();
        services.AddSingleton<PanelLayoutState>();
        services.AddSingleton<SerialLogService>();
        services.AddSingleton<BratetoConnectionService>();
        // Expose the connection service as IBratetoConnectionState.
        services.AddSingleton<IBratetoConnectionState>(
            sp => sp.GetRequiredService<BratetoConnectionService>());
        services.AddSingleton<BratetoFirmwareService>();
        services.AddSingleton<BratetoDataReadService>();
        services.AddSingleton<BratetoActiveSelectionService>();
        services.AddSingleton<BratetoProfileStateService>();
        services.AddSingleton<BratetoConfigEditorStateService>();
        services.AddSingleton<BratetoGraFxStateService>();
        services.AddSingleton<BladeStyleLibraryService>();
    }
}
