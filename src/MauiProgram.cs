using ZalmeVan.MauiConfigurator.Services;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.LifecycleEvents;
using MudBlazor.Services;
using WinRT.Interop;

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

        builder.Services.AddMauiBlazorWebView();
        builder.Services.AddMudServices();
        builder.Services.AddSingleton<AppUpdateService>();
        builder.Services.AddSingleton<WindowService>();
        builder.Services.AddSingleton<Services.PanelLayoutState>();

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

        builder.Services.AddSingleton<SerialLogService>();
        builder.Services.AddSingleton<BratetoConnectionService>();
        // Expose the connection service as IBratetoConnectionState.
        builder.Services.AddSingleton<IBratetoConnectionState>(
            sp => sp.GetRequiredService<BratetoConnectionService>());
        builder.Services.AddSingleton<BratetoFirmwareService>();
        builder.Services.AddSingleton<BratetoDataReadService>();
        builder.Services.AddSingleton<BratetoActiveSelectionService>();
        builder.Services.AddSingleton<BratetoProfileStateService>();
        builder.Services.AddSingleton<BratetoConfigEditorStateService>();
        builder.Services.AddSingleton<BratetoGraFxStateService>();
        builder.Services.AddSingleton<BladeStyleLibraryService>();

        return builder.Build();
    }
}
