/*
 * Serves the /not-found route inside MainLayout with a fixed heading and message, written as two
 * raw markup blocks with no state or logic.
 */
using ZalmeVan.MauiConfigurator.Components.Layout;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ZalmeVan.MauiConfigurator.Components.Pages
{
    [Route("/not-found")]
    [Layout(typeof(MainLayout))]
    public class NotFound : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<h3>Not Found</h3>");
            builder.AddMarkupContent(1, "<p>Sorry, the content you are looking for does not exist.</p>");
        }
    }
}
