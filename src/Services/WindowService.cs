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

    // Elsewhere a no-op: the web view's CSS already shows the cursor.
    public static void SetNativeCursor(string cursor)
    {
#if WINDOWS
        if (_window?.Content is not Microsoft.UI.Xaml.UIElement content)
            return;
        var shape = cursor switch
        {
            "col-resize" => Microsoft.UI.Input.InputSystemCursorShape.SizeWestEast,
            "row-resize" => Microsoft.UI.Input.InputSystemCursorShape.SizeNorthSouth,
            _ => Microsoft.UI.Input.InputSystemCursorShape.Arrow
        };
        // ProtectedCursor is protected on UIElement.
        typeof(Microsoft.UI.Xaml.UIElement)
            .GetProperty("ProtectedCursor", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?
            .SetValue(content, Microsoft.UI.Input.InputSystemCursor.Create(shape));
#endif
    }
}
