/*
 * Renders one blade profile as a clickable card showing a 1-based index, a name, a summary of
 * linked fonts with a hover tooltip, and a GRAFX chip. A click first checks for a device
 * transport. Without one it shows a warning snackbar and stops; otherwise it sends a profile
 * selection command and then notifies the parent through OnSelected. Every shown value is
 * recomputed from Profile on each render, so the card follows the profile whenever the parent
 * re-renders it.
 */
using ZalmeVan.FocusNet.Models;
using ZalmeVan.MauiConfigurator.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace ZalmeVan.MauiConfigurator.Components.Shared;

/// <summary>
/// Clickable list card for a blade profile, with a hover tooltip listing linked soundfonts.
/// </summary>
public class BladeProfileListItem : ComponentBase
{
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IBratetoConnectionState ConnectionState { get; set; } = null!;

    /// <summary>
    /// Required, because every computed property below reads it without a null check.
    /// </summary>
    [Parameter, EditorRequired] public BladeProfile Profile { get; set; } = null!;
    [Parameter] public EventCallback<BladeProfile> OnSelected { get; set; }

    /// <summary>
    /// A blank or whitespace name falls back to a generated label: Index 0 with VisibleIndex 0
    /// gives "Blade 1", and VisibleIndex 4 gives "Blade 4" whatever Index is.
    /// </summary>
    private string Label => string.IsNullOrWhiteSpace(Profile.Name)
        ? (Profile.VisibleIndex > 0 ? $"Blade {Profile.VisibleIndex}" : $"Blade {Profile.Index + 1}")
        : Profile.Name;

    /// <summary>
    /// Prefers a positive VisibleIndex, otherwise turns the 0-based Index into a 1-based number.
    /// This value is both rendered and sent to the device on click.
    /// </summary>
    private int DisplayIndex => Profile.VisibleIndex > 0 ? Profile.VisibleIndex : Profile.Index + 1;

    /// <summary>
    /// A null Fonts list counts as zero, which picks the "No linked fonts" branch in the render.
    /// </summary>
    private int FontCount => Profile.Fonts?.Count ?? 0;

    /// <summary>
    /// Null Fonts yields an empty string. Two fonts, one named "Hum" and one unnamed with Index 2
    /// and VisibleIndex 0, give "Hum, Font 3".
    /// </summary>
    private string FontNamesSummary =>
        string.Join(", ", (Profile.Fonts ?? new List<SoundFont>()).Select(FontDisplayName));

    private static string FontDisplayName(SoundFont f) =>
        string.IsNullOrWhiteSpace(f.Name)
            ? (f.VisibleIndex > 0 ? $"Font {f.VisibleIndex}" : $"Font {f.Index + 1}")
            : f.Name;

    /// <summary>
    /// True when any one of the three style properties holds a valid link.
    /// </summary>
    private bool HasGraFx => HasGraFxLink("style_grafx1") || HasGraFxLink("style_grafx2") || HasGraFxLink("style_grafx3");

    /// <summary>
    /// Matches the property name case-insensitively and takes the first match. A null
    /// CrystalConfig, a null property list, a missing property or a null value all give false.
    /// </summary>
    private bool HasGraFxLink(string propName)
    {
        var prop = Profile.CrystalConfig?.BratetoProperties?.FirstOrDefault(p =>
            string.Equals(p.Name, propName, StringComparison.OrdinalIgnoreCase));
        // Only a value that trims to a non-negative integer counts: " 3 " and "0" pass, while "-1"
        // and "abc" fail.
        return prop?.Value is not null
            && int.TryParse(prop.Value.Trim(), out var v)
            && v >= 0;
    }

    private string CssClass =>
        Profile.Selected
            ? "brateto-listcard brateto-listcard--blade brateto-listcard--active"
            : "brateto-listcard brateto-listcard--blade";

    private async Task OnClickAsync()
    {

        // A command can only be sent once the connection state can supply a transport, so the user
        // is warned instead.
        if (!ConnectionState.TryGetTransport(out var transport))
        {
            Snackbar.Add("Connect to a BRATETO device first.", Severity.Warning);
            return;
        }

        // The same 1-based rule as the display, so the profile the card shows is the one selected.
        transport.SendRaw($"selectprofile={DisplayIndex}");

        // Raised only after the command has gone out, so the parent is never told about a
        // selection made while disconnected.
        if (OnSelected.HasDelegate)
            await OnSelected.InvokeAsync(Profile);
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Sequence numbers are fixed per call site rather than per loop pass, so the renderer can
        // match frames between renders when it diffs.
        __builder.OpenComponent<MudPaper>(0);
        __builder.AddComponentParameter(1, "Class", CssClass);
        __builder.AddComponentParameter(2, "Square", true);
        __builder.AddComponentParameter(3, "Elevation", 0);
        __builder.AddComponentParameter(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClickAsync));
        __builder.AddAttribute(5, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenElement(6, "div");
            card.AddAttribute(7, "class", "brateto-listcard__inner");

            card.OpenElement(8, "div");
            card.AddAttribute(9, "class", "brateto-listcard__index");
            card.AddContent(10, DisplayIndex);
            card.CloseElement();

            card.OpenElement(12, "div");
            card.AddAttribute(13, "class", "brateto-listcard__body");

            card.OpenComponent<MudText>(14);
            card.AddComponentParameter(15, "Typo", Typo.body2);
            card.AddComponentParameter(16, "Class", "brateto-listcard__name");
            card.AddAttribute(17, "ChildContent", (RenderFragment)(name =>
            {
                name.AddContent(18, Label);
            }));
            card.CloseComponent();

            // The tooltip wraps the font summary only when there is at least one font, so an empty
            // list never shows a tooltip.
            if (FontCount > 0)
            {
                card.OpenComponent<MudTooltip>(19);
                card.AddComponentParameter(20, "Placement", Placement.Right);
                card.AddComponentParameter(21, "Class", "brateto-listcard-tooltip");
                card.AddAttribute(22, "TooltipContent", (RenderFragment)(tooltip =>
                {
                    tooltip.OpenElement(23, "div");
                    tooltip.AddAttribute(24, "class", "brateto-listcard-tooltip__content");

                    tooltip.OpenElement(25, "span");
                    tooltip.AddAttribute(26, "class", "brateto-listcard-tooltip__title");
                    tooltip.AddContent(27, FontCount);
                    tooltip.AddContent(28, " linked ");
                    // Picks the singular for exactly one font, e.g. "1 linked font" but "3 linked
                    // fonts".
                    tooltip.AddContent(29, FontCount == 1 ? "font" : "fonts");
                    tooltip.CloseElement();

                    // The null-forgiving operator holds because FontCount above 0 implies Fonts is
                    // not null.
                    foreach (var font in Profile.Fonts!)
                    {
                        tooltip.OpenElement(30, "span");
                        tooltip.AddAttribute(31, "class", "brateto-listcard-tooltip__item");
                        tooltip.AddContent(32, FontDisplayName(font));
                        tooltip.CloseElement();
                    }

                    tooltip.CloseElement();
                }));
                card.AddAttribute(33, "ChildContent", (RenderFragment)(anchor =>
                {
                    anchor.OpenComponent<MudText>(34);
                    anchor.AddComponentParameter(35, "Typo", Typo.caption);
                    anchor.AddComponentParameter(36, "Class", "brateto-listcard__detail brateto-listcard__fonts");
                    anchor.AddAttribute(37, "ChildContent", (RenderFragment)(detail =>
                    {
                        detail.OpenElement(38, "span");
                        detail.AddAttribute(39, "class", "brateto-listcard__font-count");
                        detail.AddContent(40, FontCount);
                        detail.CloseElement();
                        detail.AddContent(41, " ");
                        detail.AddContent(42, FontNamesSummary);
                    }));
                    anchor.CloseComponent();
                }));
                card.CloseComponent();
            }
            else
            {
                card.OpenComponent<MudText>(43);
                card.AddComponentParameter(44, "Typo", Typo.caption);
                card.AddComponentParameter(45, "Class", "brateto-listcard__detail");
                card.AddAttribute(46, "ChildContent", (RenderFragment)(detail =>
                {
                    detail.AddContent(47, "No linked fonts");
                }));
                card.CloseComponent();
            }

            // The chip appears when any GRAFX style link passes the check in HasGraFxLink.
            if (HasGraFx)
            {
                card.OpenComponent<MudChip<string>>(48);
                card.AddComponentParameter(49, "Size", (Size?)Size.Small);
                card.AddComponentParameter(50, "Color", (Color?)Color.Primary);
                card.AddComponentParameter(51, "Variant", (Variant?)Variant.Outlined);
                card.AddComponentParameter(52, "Class", "brateto-listcard__tag");
                card.AddAttribute(53, "ChildContent", (RenderFragment)(tag =>
                {
                    tag.AddContent(54, "GRAFX");
                }));
                card.CloseComponent();
            }

            card.CloseElement();

            card.CloseElement();
        }));
        __builder.CloseComponent();
    }
}
