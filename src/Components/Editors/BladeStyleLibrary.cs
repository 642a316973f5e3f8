/*
 * Renders a closable panel of style cards, one for each entry in the library service. Each card
 * lists its settings as Name=Value lines and has an Apply button. The blade profile chosen in the
 * editor state is the copy target: it sets the hint's wording and severity and decides whether
 * Apply can be used. The library service does the copying; this panel re-reads the target at click
 * time and confirms with a snackbar. Changes in either service re-render the panel through the
 * handlers it attaches on initialization and removes on disposal.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using ZalmeVan.MauiConfigurator.Services;

namespace ZalmeVan.MauiConfigurator.Components.Editors;

/// <summary>
/// Lists the style settings of every blade profile read from the saber; Apply copies one entry's
/// settings onto the blade profile chosen in the editor.
/// </summary>
public class BladeStyleLibrary : ComponentBase, IDisposable
{
    [Inject] private PanelLayoutState LayoutState { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private BladeStyleLibraryService LibraryService { get; set; } = null!;
    [Inject] private BratetoConfigEditorStateService EditorState { get; set; } = null!;

    /// <summary>
    /// Both services can change what this panel shows: the library service when styles are
    /// reloaded, the editor state when the selection moves.
    /// </summary>
    protected override void OnInitialized()
    {
        LibraryService.Changed += OnStateChanged;
        EditorState.Changed += OnStateChanged;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Read once per render so the hint, its severity and every Apply button agree on the same
        // target.
        var target = EditorState.SelectedBladeProfile;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "brateto-style-library");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "brateto-style-header");
        builder.OpenComponent<MudText>(4);
        builder.AddComponentParameter(5, "Typo", Typo.subtitle1);
        builder.AddComponentParameter(6, "Class", "brateto-panel-title");
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(b => b.AddContent(8, "Blade Style Library")));
        builder.CloseComponent();
        builder.OpenComponent<MudSpacer>(9);
        builder.CloseComponent();
        builder.OpenComponent<MudIconButton>(10);
        builder.AddComponentParameter(11, "Icon", Icons.Material.Filled.Close);
        builder.AddComponentParameter(12, "Size", Size.Small);
        builder.AddComponentParameter(13, "Title", "Close panel");
        // Hiding goes through the shared layout state, so the app bar's style library toggle
        // follows the change too.
        builder.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LayoutState.SetBladeStyleLibraryVisible(false)));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "brateto-style-body");
        builder.OpenComponent<MudAlert>(17);
        builder.AddComponentParameter(18, "Severity", target is null ? Severity.Info : Severity.Success);
        builder.AddComponentParameter(19, "Dense", true);
        builder.AddAttribute(20, "ChildContent", (RenderFragment)(b => b.AddContent(21, target is null
            ? "Choose a blade profile in the left panel to apply a style to it."
            : $"Apply copies a style onto {target.Name}.")));
        builder.CloseComponent();

        // The hint shows only when there are no entries, and the loop below then adds no cards.
        if (LibraryService.Styles.Length == 0)
        {
            builder.OpenComponent<MudText>(22);
            builder.AddComponentParameter(23, "Typo", Typo.body2);
            builder.AddComponentParameter(24, "Class", "brateto-muted mt-2");
            builder.AddAttribute(25, "ChildContent", (RenderFragment)(b => b.AddContent(26, "Read BRATETO data to list the blade styles.")));
            builder.CloseComponent();
        }

        foreach (var entry in LibraryService.Styles)
        {
            builder.OpenElement(27, "div");
            // The sequence numbers inside the loop repeat for every card, so keying by entry keeps
            // each card tied to its entry when the list is reloaded or reordered.
            builder.SetKey(entry);
            builder.AddAttribute(28, "class", "brateto-style-card");
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "d-flex align-center");
            builder.OpenComponent<MudText>(31);
            builder.AddComponentParameter(32, "Typo", Typo.subtitle2);
            builder.AddAttribute(33, "ChildContent", (RenderFragment)(b => b.AddContent(34, entry.Profile.Name)));
            builder.CloseComponent();
            builder.OpenComponent<MudSpacer>(35);
            builder.CloseComponent();
            builder.OpenComponent<MudButton>(36);
            builder.AddComponentParameter(37, "Variant", Variant.Outlined);
            builder.AddComponentParameter(38, "Color", Color.Primary);
            builder.AddComponentParameter(39, "Size", Size.Small);
            // Apply stays disabled when there is no target, and for an entry with no settings,
            // since there would be nothing to copy.
            builder.AddComponentParameter(40, "Disabled", target is null || entry.Settings.Length == 0);
            builder.AddComponentParameter(41, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Apply(entry)));
            builder.AddAttribute(42, "ChildContent", (RenderFragment)(b => b.AddContent(43, "Apply")));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "brateto-style-settings");
            foreach (var setting in entry.Settings)
            {
                builder.OpenElement(46, "div");
                builder.AddContent(47, $"{setting.Name}={setting.Value}");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    private void Apply(BladeStyleEntry entry)
    {
        // The selection is read again because it may have moved or been cleared since the last
        // render; with none the click does nothing.
        var target = EditorState.SelectedBladeProfile;
        if (target is null)
            return;
        LibraryService.Apply(entry, target);
        Snackbar.Add($"Style of {entry.Profile.Name} applied to {target.Name}.", Severity.Success);
    }

    /// <summary>
    /// Service events can fire outside the renderer's dispatcher, so the re-render is routed
    /// through InvokeAsync.
    /// </summary>
    private void OnStateChanged(object? sender, EventArgs e) => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Detaching the handlers stops the services from calling back into this component after it
    /// leaves the page.
    /// </summary>
    public void Dispose()
    {
        LibraryService.Changed -= OnStateChanged;
        EditorState.Changed -= OnStateChanged;
    }
}
