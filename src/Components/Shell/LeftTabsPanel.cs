/*
 * Renders a closable panel with four tabs. Each tab is filled by a render method that reads the
 * profile or editor state at render time and shows a hint while its list is empty. Sound fonts and
 * blade profiles are drawn by their own list item components; colour profiles and the main config
 * are clickable cards marked active from the current selection. Clicks update both the active
 * selection and the editor state, and a colour choice is also sent to the board first. A change in
 * the profile, selection or editor service re-renders the whole panel.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using ZalmeVan.FocusNet.Models;
using ZalmeVan.MauiConfigurator.Components.Shared;
using ZalmeVan.MauiConfigurator.Services;

namespace ZalmeVan.MauiConfigurator.Components.Shell;

/// <summary>
/// Left panel: the sound fonts, blade profiles, colour profiles and main config read from the
/// saber. Choosing one moves the active selection and the editor selection to it.
/// </summary>
public class LeftTabsPanel : ComponentBase, IDisposable
{
    [Inject] private PanelLayoutState LayoutState { get; set; } = null!;
    [Inject] private BratetoProfileStateService ProfileState { get; set; } = null!;
    [Inject] private BratetoActiveSelectionService ActiveSelection { get; set; } = null!;
    [Inject] private BratetoConfigEditorStateService EditorState { get; set; } = null!;
    [Inject] private IBratetoConnectionState ConnectionState { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;

    /// <summary>
    /// All three services feed what the tabs show, so a change in any of them re-renders the panel.
    /// </summary>
    protected override void OnInitialized()
    {
        ProfileState.Changed += OnStateChanged;
        ActiveSelection.SelectionChanged += OnStateChanged;
        EditorState.Changed += OnStateChanged;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Class", "brateto-panel");
        builder.AddComponentParameter(2, "Square", true);
        builder.AddComponentParameter(3, "Elevation", 0);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(panel =>
        {
            panel.OpenComponent<DockPanelHeader>(5);
            panel.AddComponentParameter(6, "Title", "BRATETO DATA");
            // Hiding goes through the layout state, which the app bar's left panel toggle also
            // reads.
            panel.AddComponentParameter(7, "OnHide", EventCallback.Factory.Create(this, () => LayoutState.SetLeftVisible(false)));
            panel.CloseComponent();

            panel.OpenComponent<MudTabs>(8);
            panel.AddComponentParameter(9, "Class", "brateto-tabs");
            panel.AddComponentParameter(11, "ApplyEffectsToContainer", true);
            panel.AddComponentParameter(12, "PanelClass", "brateto-panel-body");
            panel.AddComponentParameter(18, "MinimumTabWidth", "0px");
            // Each tab's content is a method group turned into a RenderFragment, so it re-reads
            // the services every time the tab renders.
            panel.AddAttribute(13, "ChildContent", (RenderFragment)(tabs =>
            {
                AddTab(tabs, 14, "Sound fonts", RenderSoundFonts);
                AddTab(tabs, 15, "Blade profiles", RenderBladeProfiles);
                AddTab(tabs, 16, "Color profiles", RenderColorProfiles);
                AddTab(tabs, 17, "Main config", RenderMainConfig);
            }));
            panel.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The region gives each tab a fresh sequence space, so the inner numbers 0 to 2 repeat across
    /// calls without clashing.
    /// </summary>
    private static void AddTab(RenderTreeBuilder builder, int sequence, string text, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTabPanel>(0);
        builder.AddComponentParameter(1, "Text", text);
        builder.AddAttribute(2, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void RenderSoundFonts(RenderTreeBuilder builder)
    {
        // With no fonts only the hint renders; the re-order button appears only when there is
        // something to order.
        if (ProfileState.SoundFonts.Length == 0)
        {
            AddEmptyHint(builder, 0, "Read BRATETO data to list the sound fonts.");
            return;
        }

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "brateto-list-actions");
        builder.OpenComponent<MudButton>(3);
        builder.AddComponentParameter(4, "Variant", Variant.Outlined);
        builder.AddComponentParameter(5, "Color", Color.Primary);
        builder.AddComponentParameter(6, "Size", Size.Small);
        builder.AddComponentParameter(7, "StartIcon", Icons.Material.Filled.SwapVert);
        builder.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenReorderDialogAsync));
        builder.AddAttribute(9, "ChildContent", (RenderFragment)(b => b.AddContent(10, "Re-order sound fonts")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "brateto-list");
        foreach (var font in ProfileState.SoundFonts)
        {
            builder.OpenComponent<SoundFontListItem>(13);
            // Keying by the font object keeps each list item's component state with its font when
            // the list is reloaded or reordered.
            builder.SetKey(font);
            builder.AddComponentParameter(14, "Font", font);
            builder.AddComponentParameter(15, "OnSelected", EventCallback.Factory.Create<SoundFont>(this, SelectSoundFont));
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    private void RenderBladeProfiles(RenderTreeBuilder builder)
    {
        if (ProfileState.BladeProfiles.Length == 0)
        {
            AddEmptyHint(builder, 0, "Read BRATETO data to list the blade profiles.");
            return;
        }

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "brateto-list");
        foreach (var profile in ProfileState.BladeProfiles)
        {
            builder.OpenComponent<BladeProfileListItem>(3);
            builder.SetKey(profile);
            builder.AddComponentParameter(4, "Profile", profile);
            // The list item calls back with the chosen profile, and this panel decides what
            // selecting it means.
            builder.AddComponentParameter(5, "OnSelected", EventCallback.Factory.Create<BladeProfile>(this, SelectBladeProfile));
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    private void RenderColorProfiles(RenderTreeBuilder builder)
    {
        if (ProfileState.ColorProfiles.Length == 0)
        {
            AddEmptyHint(builder, 0, "Read BRATETO data to list the color profiles.");
            return;
        }

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "brateto-list");
        foreach (var profile in ProfileState.ColorProfiles)
        {
            // Display number: a positive VisibleIndex is used as it is, otherwise the zero-based
            // Index plus one. For example, VisibleIndex 0 with Index 2 shows 3.
            var visible = profile.VisibleIndex > 0 ? profile.VisibleIndex : profile.Index + 1;
            builder.OpenComponent<MudPaper>(3);
            builder.SetKey(profile);
            // The active style follows the profile's own Selected flag, not the editor selection
            // used for the main config card.
            builder.AddComponentParameter(4, "Class", profile.Selected
                ? "brateto-listcard brateto-listcard--color brateto-listcard--active"
                : "brateto-listcard brateto-listcard--color");
            builder.AddComponentParameter(5, "Square", true);
            builder.AddComponentParameter(6, "Elevation", 0);
            // A lowercase onclick passes through to the paper's root element, so the whole card is
            // the click target.
            builder.AddComponentParameter(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectColorProfile(profile)));
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenElement(9, "div");
                card.AddAttribute(10, "class", "brateto-listcard__inner");
                card.OpenElement(11, "div");
                card.AddAttribute(12, "class", "brateto-listcard__index");
                card.AddContent(13, visible);
                card.CloseElement();
                card.OpenElement(14, "div");
                card.AddAttribute(15, "class", "brateto-listcard__body");
                card.OpenComponent<MudText>(16);
                card.AddComponentParameter(17, "Typo", Typo.body2);
                card.AddComponentParameter(18, "Class", "brateto-listcard__name");
                card.AddAttribute(19, "ChildContent", (RenderFragment)(name =>
                    name.AddContent(20, string.IsNullOrWhiteSpace(profile.Name) ? $"Color {visible}" : profile.Name)));
                card.CloseComponent();
                card.CloseElement();
                card.CloseElement();
            }));
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    private void RenderMainConfig(RenderTreeBuilder builder)
    {
        // The main config comes from the editor state rather than the profile state; while it is
        // null only the hint shows.
        if (EditorState.MainConfig is null)
        {
            AddEmptyHint(builder, 0, "Read BRATETO data to load the main config.");
            return;
        }

        builder.OpenComponent<MudPaper>(1);
        // Marked active only while the editor shows the main config.
        builder.AddComponentParameter(2, "Class", EditorState.SelectionType == BratetoConfigEditorSelectionType.MainConfig
            ? "brateto-listcard brateto-listcard--active"
            : "brateto-listcard");
        builder.AddComponentParameter(3, "Square", true);
        builder.AddComponentParameter(4, "Elevation", 0);
        builder.AddComponentParameter(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EditorState.SelectMainConfig));
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<MudText>(7);
            card.AddComponentParameter(8, "Typo", Typo.body2);
            card.AddComponentParameter(9, "Class", "brateto-listcard__name");
            card.AddAttribute(10, "ChildContent", (RenderFragment)(b => b.AddContent(11, "Main config")));
            card.CloseComponent();
            card.OpenComponent<MudText>(12);
            card.AddComponentParameter(13, "Typo", Typo.caption);
            card.AddComponentParameter(14, "Class", "brateto-listcard__detail");
            card.AddAttribute(15, "ChildContent", (RenderFragment)(b =>
            {
                // The count is the number of entries in the main config's property collection; 42
                // entries show as "42 settings".
                b.AddContent(16, EditorState.MainConfig.BratetoProperties.Count);
                b.AddContent(17, " settings");
            }));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Wrapped in a region, like AddTab, so each call's inner sequence numbers stay independent.
    /// </summary>
    private static void AddEmptyHint(RenderTreeBuilder builder, int sequence, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.body2);
        builder.AddComponentParameter(2, "Class", "brateto-list-empty brateto-muted");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(b => b.AddContent(4, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void SelectSoundFont(SoundFont font)
    {
        // The active selection is set before the editor state, and neither step needs a
        // connection.
        ActiveSelection.SelectSoundFont(font);
        EditorState.SelectSoundFont(font);
    }

    private void SelectBladeProfile(BladeProfile profile)
    {
        // Same two-step order as for sound fonts.
        ActiveSelection.SelectBladeProfile(profile);
        EditorState.SelectBladeProfile(profile);
    }

    /// <summary>
    /// Selects the profile on the saber first, as the blade card does, so that the colour editor's
    /// live changes land on it.
    /// </summary>
    private void SelectColorProfile(ColorProfile profile)
    {
        // Unlike font and blade selection, this path needs a transport because the selection is
        // sent to the board; without one nothing changes.
        if (!ConnectionState.TryGetTransport(out var transport))
        {
            Snackbar.Add("Connect to a BRATETO device first.", Severity.Warning);
            return;
        }

        // Sends VisibleIndex when it is zero or more, otherwise Index; VisibleIndex -1 with Index
        // 4 sends selectcolor=4.
        transport.SendRaw($"selectcolor={(profile.VisibleIndex >= 0 ? profile.VisibleIndex : profile.Index)}");
        // The local selection changes only after the command has been handed to the transport.
        ActiveSelection.SelectColorProfile(profile);
        EditorState.SelectColorProfile(profile);
    }

    private async Task OpenReorderDialogAsync()
    {
        // ToList gives the dialog a new list, so reordering that list does not change the order of
        // the state's array.
        var parameters = new DialogParameters<SoundFontReorderDialog>
        {
            { x => x.SoundFonts, ProfileState.SoundFonts.ToList() }
        };
        var options = new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true, CloseOnEscapeKey = true };
        // The call is awaited, but the panel does not read the dialog's result.
        await DialogService.ShowAsync<SoundFontReorderDialog>("Re-order sound fonts", parameters, options);
    }

    /// <summary>
    /// InvokeAsync runs the re-render on the component's dispatcher, whichever thread raised the
    /// event.
    /// </summary>
    private void OnStateChanged(object? sender, EventArgs e) => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Detaching the three handlers keeps the services from re-rendering a disposed panel.
    /// </summary>
    public void Dispose()
    {
        ProfileState.Changed -= OnStateChanged;
        ActiveSelection.SelectionChanged -= OnStateChanged;
        EditorState.Changed -= OnStateChanged;
    }
}
