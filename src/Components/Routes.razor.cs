/*
 * Builds the app's root render tree in code. It renders a MudBlazor theme provider locked to dark
 * mode with a fixed palette, then the popover, dialog and snackbar hosts, then a Router that finds
 * pages in the app assembly. A matched route renders inside MainLayout unless the page sets its
 * own layout. An unmatched route shows the NotFound page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using MudBlazor;

namespace ZalmeVan.MauiConfigurator.Components;

public class Routes : ComponentBase
{
    /// <summary>
    /// Built once per component instance and passed by reference on each render; only the dark
    /// palette is set, because IsDarkMode is always true.
    /// </summary>
    private readonly MudTheme _theme = new MudTheme
    {
        PaletteDark = new PaletteDark
        {
            // NordaVel accent — orange + blue. Primary drives all buttons,
            // toggles, switches, progress bars, focus rings, and checked radios/
            // checkboxes.
            Primary          = "#FF8800",
            PrimaryDarken    = "#E07000",
            PrimaryLighten   = "#FF9500",
            PrimaryContrastText = "#FFFFFF",
            Secondary        = "#3EA6FF",

            Background       = "#070A0F",
            Surface          = "#131A24",

            AppbarBackground = "#0C1016",
            AppbarText       = "#E7EDF7",
            DrawerBackground = "#0C1016",
            DrawerText       = "#E7EDF7",

            TextPrimary      = "#E7EDF7",
            TextSecondary    = "rgba(231,237,247,0.65)",

            ActionDefault    = "rgba(231,237,247,0.70)",
            ActionDisabled   = "rgba(231,237,247,0.30)",
            ActionDisabledBackground = "rgba(255,136,0,0.12)",

            LinesDefault     = "rgba(255,136,0,0.20)",
            LinesInputs      = "rgba(255,136,0,0.35)",
            Divider          = "rgba(255,136,0,0.18)",
            DividerLight     = "rgba(255,136,0,0.10)",

            HoverOpacity     = 0.08,
        },
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are literal and fixed per call site, which Blazor's diffing needs to
        // match frames between renders.
        builder.OpenComponent<MudThemeProvider>(0);
        builder.AddComponentParameter(1, "Theme", _theme);
        builder.AddComponentParameter(2, "IsDarkMode", true);
        builder.CloseComponent();

        // The popover, dialog and snackbar hosts sit beside the Router, so anything a page opens
        // has a host in the tree.
        builder.OpenComponent<MudPopoverProvider>(3);
        builder.CloseComponent();
        builder.OpenComponent<MudDialogProvider>(4);
        builder.CloseComponent();
        builder.OpenComponent<MudSnackbarProvider>(5);
        builder.CloseComponent();

        builder.OpenComponent<Router>(6);
        builder.AddComponentParameter(7, "AppAssembly", typeof(MauiProgram).Assembly);
        builder.AddComponentParameter(8, "NotFoundPage", typeof(Pages.NotFound));
        // The outer lambda receives the matched RouteData, and the inner one writes into the
        // builder the Router supplies.
        builder.AddComponentParameter(9, "Found", (RenderFragment<RouteData>)(routeData => found =>
        {
            found.OpenComponent<RouteView>(10);
            found.AddComponentParameter(11, "RouteData", routeData);
            found.AddComponentParameter(12, "DefaultLayout", typeof(Layout.MainLayout));
            found.CloseComponent();

            found.OpenComponent<FocusOnNavigate>(13);
            found.AddComponentParameter(14, "RouteData", routeData);
            // After each navigation, focus moves to the first element matching this CSS selector.
            found.AddComponentParameter(15, "Selector", "h1");
            found.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
