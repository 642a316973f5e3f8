/*
 * Wraps a dense MudBlazor check box with a fixed class and the primary colour, forwarding the
 * label and the value pair unchanged.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace ZalmeVan.MauiConfigurator.Components.Shared;

/// <summary>Labelled check box in the app's primary colour.</summary>
public class BratetoCheckBox : ComponentBase
{
    [Parameter] public string? Label { get; set; }
    [Parameter] public bool Value { get; set; }
    [Parameter] public EventCallback<bool> ValueChanged { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudCheckBox<bool>>(0);
        builder.AddComponentParameter(1, "Class", "brateto-checkbox");
        builder.AddComponentParameter(2, "Value", Value);
        // The parent's callback is passed straight through, so a parent binds Value and
        // ValueChanged as a pair; the wrapper keeps no copy of its own.
        builder.AddComponentParameter(3, "ValueChanged", ValueChanged);
        builder.AddComponentParameter(4, "Label", Label);
        builder.AddComponentParameter(5, "Color", Color.Primary);
        builder.AddComponentParameter(6, "Dense", true);
        builder.CloseComponent();
    }
}
