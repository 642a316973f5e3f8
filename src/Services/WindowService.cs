namespace ZalmeVan.MauiConfigurator.Services;

/// <summary>
/// Native window access. The handles exist on Windows only; elsewhere the cursor call does nothing,
/// as the web view sets the cursor itself.
/// </summary>
public sealed class WindowService
{
#if WINDOWS
    private static Microsoft.UI.Xaml.Window? _window;
    private static Microsoft.UI.Windowing.AppWindow? _appWindow;

    public static void InitializeNative(Microsoft.UI.Xaml.Window window, IntPtr hWnd, Microsoft.UI.Windowing.AppWindow appWindow)
    {
        _window = window;
        _appWindow = appWindow;
    }

    public static void HideTitleBar()
    {
        if (_window is not null)
            _window.ExtendsContentIntoTitleBar = true;
    }
#endif

    public static void SetNativeCursor(string cursor)
    {
    }
}
