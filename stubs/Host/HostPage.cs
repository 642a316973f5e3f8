// Stand-in for the MAUI BlazorWebView host page (src/wwwroot/index.html): the same styles and
// scripts, with the app's Routes rendered as an interactive server component.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ZalmeVan.MauiConfigurator.Components;

namespace Host;

public class HostPage : ComponentBase
{
    private const string App = "_content/ZalmeVan.MauiConfigurator/";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<!DOCTYPE html>");
        builder.OpenElement(1, "html");
        builder.AddAttribute(2, "lang", "en");
        builder.AddMarkupContent(3, "<head><meta charset=\"utf-8\" /><base href=\"/\" /><title>BRATETO Configurator</title>"
            + "<link href=\"_content/MudBlazor/MudBlazor.min.css\" rel=\"stylesheet\" />"
            + $"<link href=\"{App}css/app.css\" rel=\"stylesheet\" /></head>");
        builder.OpenElement(4, "body");
        builder.OpenComponent<Routes>(5);
        builder.AddComponentRenderMode(new InteractiveServerRenderMode(prerender: false));
        builder.CloseComponent();
        builder.AddMarkupContent(6, "<script src=\"_framework/blazor.web.js\"></script>"
            + "<script src=\"_content/MudBlazor/MudBlazor.min.js\"></script>"
            + $"<script src=\"{App}js/bratetoSplitter.js\"></script>"
            + $"<script src=\"{App}js/bratetoDrag.js\"></script>"
            + $"<script src=\"{App}js/grafxPreviewer.js\"></script>");
        builder.CloseElement();
        builder.CloseElement();
    }
}
