/*
 * Renders a header with the selection's title and kind, a Save button and a close button. Below it
 * comes one text field for each property of the config the editor state has selected, or a hint
 * when nothing is selected. Each field writes straight into its property, sends name=value to the
 * board when a transport is available and signals the profile state. The profile state's Changed
 * event, like the editor state's, re-renders this component. Save only issues the board's save
 * command; values typed while offline stay in the config.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using ZalmeVan.FocusNet.Models;
using ZalmeVan.MauiConfigurator.Services;

namespace ZalmeVan.MauiConfigurator.Components.Editors;

/// <summary>
/// Edits the selected config: the main config, a sound font's or a blade profile's. Each change is
/// stored in the config and, when connected, sent to the board as name=value straight away.
/// </summary>
public class ConfigEditor : ComponentBase, IDisposable
{
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IBratetoConnectionState ConnectionState { get; set; } = null!;
    [Inject] private BratetoProfileStateService ProfileState { get; set; } = null!;
    [Inject] private BratetoConfigEditorStateService EditorState { get; set; } = null!;

    protected override void OnInitialized()
    {
        EditorState.Changed += OnEditorStateChanged;
        ProfileState.Changed += OnEditorStateChanged;
    }

    /// <summary>
    /// Any selection type other than sound font or blade profile gets the main-config title. A
    /// missing font or profile gives an empty title rather than null.
    /// </summary>
    private string Title => EditorState.SelectionType switch
    {
        BratetoConfigEditorSelectionType.SoundFont => EditorState.SelectedSoundFont?.Name ?? string.Empty,
        BratetoConfigEditorSelectionType.BladeProfile => EditorState.SelectedBladeProfile?.Name ?? string.Empty,
        _ => "Main config",
    };

    private string Kind => EditorState.SelectionType switch
    {
        BratetoConfigEditorSelectionType.SoundFont => "Sound font",
        BratetoConfigEditorSelectionType.BladeProfile => "Blade profile",
        _ => "BRATETO config",
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Read once per render; a null config shows the hint instead of the header and grid.
        var config = EditorState.SelectedConfig;

        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Class", "brateto-config-editor");
        builder.AddComponentParameter(2, "Square", true);
        builder.AddComponentParameter(3, "Elevation", 0);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(editor =>
        {
            if (config == null)
            {
                editor.OpenElement(5, "div");
                editor.AddAttribute(6, "class", "brateto-config-empty");
                editor.OpenComponent<MudText>(7);
                editor.AddComponentParameter(8, "Typo", Typo.subtitle1);
                editor.AddAttribute(9, "ChildContent", (RenderFragment)(b =>
                    b.AddContent(10, "Select a sound font, blade profile or the main config from the left panel to edit.")));
                editor.CloseComponent();
                editor.CloseElement();
                // Returning from the fragment skips the header and grid, so there is no Save
                // button without a config.
                return;
            }

            editor.OpenElement(11, "div");
            editor.AddAttribute(12, "class", "brateto-config-header");
            editor.OpenElement(13, "div");
            editor.OpenComponent<MudText>(14);
            editor.AddComponentParameter(15, "Typo", Typo.h6);
            editor.AddAttribute(16, "ChildContent", (RenderFragment)(b => b.AddContent(17, Title)));
            editor.CloseComponent();
            editor.OpenComponent<MudText>(18);
            editor.AddComponentParameter(19, "Typo", Typo.button);
            editor.AddComponentParameter(20, "Class", "brateto-muted");
            editor.AddAttribute(21, "ChildContent", (RenderFragment)(b => b.AddContent(22, Kind)));
            editor.CloseComponent();
            editor.CloseElement();
            editor.OpenElement(23, "div");
            editor.AddAttribute(24, "class", "brateto-config-actions");
            editor.OpenComponent<MudButton>(25);
            editor.AddComponentParameter(26, "Variant", Variant.Filled);
            editor.AddComponentParameter(27, "Color", Color.Primary);
            editor.AddComponentParameter(28, "Size", Size.Small);
            editor.AddComponentParameter(29, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
            editor.AddAttribute(30, "ChildContent", (RenderFragment)(b => b.AddContent(31, "Save changes to BRATETO")));
            editor.CloseComponent();
            editor.OpenComponent<MudIconButton>(32);
            editor.AddComponentParameter(33, "Icon", Icons.Material.Filled.Close);
            editor.AddComponentParameter(34, "Size", Size.Small);
            editor.AddComponentParameter(35, "Title", "Close editor");
            editor.AddComponentParameter(36, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, EditorState.ClearSelection));
            editor.CloseComponent();
            editor.CloseElement();
            editor.CloseElement();

            editor.OpenElement(37, "div");
            editor.AddAttribute(38, "class", "brateto-config-body brateto-config-grid");
            foreach (var property in config.BratetoProperties)
            {
                editor.OpenComponent<MudTextField<string>>(39);
                // Keying by property keeps each text field bound to the same property object when
                // the list changes, instead of reusing fields by position.
                editor.SetKey(property);
                editor.AddComponentParameter(40, "Label", property.Name);
                editor.AddComponentParameter(41, "Value", property.Value);
                // The lambda captures the loop's property, so each field writes back to its own
                // entry.
                editor.AddComponentParameter(42, "ValueChanged", EventCallback.Factory.Create<string>(this, v => OnValueChanged(property, v)));
                editor.AddComponentParameter(43, "Variant", Variant.Outlined);
                editor.AddComponentParameter(44, "Margin", Margin.Dense);
                editor.CloseComponent();
            }
            editor.CloseElement();
        }));
        builder.CloseComponent();
    }

    private void OnValueChanged(BratetoProperty property, string value)
    {
        // The value is stored before it is sent, so the config matches what the board was told.
        // For example, a property named X set to 5 sends X=5 when connected; without a transport
        // the edit stays local.
        property.Value = value;
        if (ConnectionState.TryGetTransport(out var transport))
            transport.SendRaw($"{property.Name}={value}");
        // Raises the profile state's change so the left panel, and this editor through its own
        // handler, pick up the new value.
        ProfileState.NotifyChanged();
    }

    private void Save()
    {
        // Saving needs a live transport; without one the user is warned and nothing is sent.
        if (!ConnectionState.TryGetTransport(out var transport))
        {
            Snackbar.Add("Connect to a BRATETO device first.", Severity.Warning);
            return;
        }

        // Sound fonts have their own save command; every other selection type, including main
        // config and blade profile, uses the general one.
        if (EditorState.SelectionType == BratetoConfigEditorSelectionType.SoundFont)
            transport.SaveFontConfig();
        else
            transport.SaveConfig();
        Snackbar.Add($"{Kind} saved to BRATETO.", Severity.Success);
    }

    /// <summary>
    /// InvokeAsync runs the re-render on the component's dispatcher, whichever thread raised the
    /// event.
    /// </summary>
    private void OnEditorStateChanged(object? sender, EventArgs e) => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Detaching both handlers stops the services from re-rendering a disposed editor.
    /// </summary>
    public void Dispose()
    {
        EditorState.Changed -= OnEditorStateChanged;
        ProfileState.Changed -= OnEditorStateChanged;
    }
}
