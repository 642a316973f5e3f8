using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace ZalmeVan.MauiConfigurator.Components.Shell;

/// <summary>
/// Shared header bar for every dock panel. Renders a title on the left, optional
/// panel-specific controls in the middle, and a consistent hide button on the
/// far right. Panels supply their content via <see cref="ChildContent"/>; the
/// hide button is shown whenever <see cref="ShowDockButtons"/> is set.
/// </summary>
public class DockPanelHeader : ComponentBase
{
    [Parameter, EditorRequired]
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// CSS modifier appended to the root <c>.brateto-panel-header</c> element. Use
    /// values like <c>"panel-left"</c> / <c>"panel-right"</c> / <c>"panel-bottom"</c>
    /// to retain panel-specific header styling.
    /// </summary>
    [Parameter]
    public string HeaderClass { get; set; } = string.Empty;

    /// <summary>
    /// When <see langword="false"/>, the built-in hide button is hidden. Use this
    /// when the panel hosts its own dock toggle UI. Defaults to <see langword="true"/>
    /// so left/right panels show the standard button out of the box.
    /// </summary>
    [Parameter]
    public bool ShowDockButtons { get; set; } = true;

    /// <summary>
    /// Invoked when the user clicks the hide button.
    /// </summary>
    [Parameter]
    public EventCallback OnHide { get; set; }

    /// <summary>
    /// Middle section content (zoom buttons, refresh controls, etc.), rendered
    /// before the hide button.
    /// </summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // HeaderClass defaults to empty, leaving a trailing space in the class attribute, which
        // browsers ignore.
        builder.AddAttribute(1, "class", "brateto-panel-header " + HeaderClass);

        builder.OpenComponent<MudText>(2);
        builder.AddComponentParameter(3, "Typo", Typo.caption);
        builder.AddComponentParameter(4, "Class", "brateto-panel-title");
        // Title is added as text content, so any markup in it is shown literally rather than
        // parsed.
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(title => title.AddContent(6, Title)));
        builder.CloseComponent();

        builder.OpenComponent<MudSpacer>(7);
        builder.CloseComponent();

        // ChildContent may be null; AddContent then renders nothing, leaving only title, spacer
        // and hide button.
        builder.AddContent(8, ChildContent);

        // Sequence numbers 9 to 18 only exist while ShowDockButtons is true; toggling it inserts
        // or removes the whole button block.
        if (ShowDockButtons)
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "brateto-dock-buttons");
            builder.OpenElement(11, "button");
            // type="button" stops the click from submitting an enclosing form.
            builder.AddAttribute(12, "type", "button");
            builder.AddAttribute(13, "class", "brateto-dock-btn");
            // The callback is bound to this component, so the header re-renders after the click as
            // well as the owner handling OnHide.
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnHideClicked));
            builder.AddAttribute(15, "title", "Hide");
            builder.AddAttribute(16, "aria-label", "Hide panel");
            builder.OpenComponent<MudIcon>(17);
            // Icon takes raw SVG path markup; the first path is a transparent 24x24 box that keeps
            // the icon's bounds.
            builder.AddComponentParameter(18, "Icon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M19 13H5v-2h14v2z\"/>");
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// If no OnHide is bound, InvokeAsync completes without doing anything.
    /// </summary>
    private Task OnHideClicked() => OnHide.InvokeAsync();
}
