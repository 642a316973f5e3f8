/*
 * Edits one color profile, the one in EditorState.SelectedColorProfile. LoadProfile copies the
 * profile's nine RgbColor values into ColorEntry cards and its two four-character mix strings into
 * the _focBits and _triBits arrays. It runs again whenever EditorState raises Changed. BuildRows
 * groups the cards into rows, and clicking a card opens color pickers for its whole row. A picker
 * or checkbox change writes the new value back into the shared profile object and, when
 * ConnectionState yields a transport, sends a raw name=value line at once. Save only calls
 * SaveConfig, while Rename sets the name, sends it and notifies ProfileState.
 */
using ZalmeVan.FocusNet.Models;
using ZalmeVan.MauiConfigurator.Components.Shared;
using ZalmeVan.MauiConfigurator.Services;
using MudBlazor;
using MudBlazor.Utilities;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZalmeVan.MauiConfigurator.Components.Editors;

/// <summary>
/// Lifecycle: OnInitialized subscribes to EditorState.Changed and Dispose unsubscribes, so both
/// must stay paired.
/// </summary>
public class ColorProfileEditor : ComponentBase, IDisposable
{
    /// <summary>
    /// The profile object is shared with the editor state, not copied, so edits here change the
    /// same instance other views read. When it is null, the render shows only the empty-state
    /// prompt.
    /// </summary>
    private ColorProfile? _profile;
    /// <summary>
    /// Kept apart from _profile.Name because it is never null: a null profile name is stored as
    /// empty, and this value seeds the rename dialog.
    /// </summary>
    private string? _profileName = string.Empty;
    /// <summary>
    /// Index of the row whose cards show pickers; -1 means no row is open. It is not reset by
    /// LoadProfile, so the same row stays open when another profile is selected.
    /// </summary>
    private int _expandedRow = -1;
    /// <summary>
    /// True only while LoadProfile runs. During that time OnColorChanged updates the card but skips
    /// the profile write-back and the send to the device.
    /// </summary>
    private bool _settingColors;
    /// <summary>
    /// One flag per mix toggle for the "Flash on Clash" group, mirroring the first four characters
    /// of MColor. ParseMixBits fills the array in place and never replaces it.
    /// </summary>
    private bool[] _focBits = new bool[4];
    /// <summary>
    /// Same as _focBits, but for the "Trident" group and the Tridentm string.
    /// </summary>
    private bool[] _triBits = new bool[4];

    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    /// <summary>
    /// Every send and the save are gated on TryGetTransport. With no transport, edits change only
    /// the in-memory profile.
    /// </summary>
    [Inject] private IBratetoConnectionState ConnectionState { get; set; } = null!;
    [Inject] private BratetoProfileStateService ProfileState { get; set; } = null!;
    [Inject] private BratetoConfigEditorStateService EditorState { get; set; } = null!;

    /// <summary>
    /// Changing this reflows the cards. Because _expandedRow stores a row index, the cards that
    /// open together change with it.
    /// </summary>
    private const int CardsPerRow = 3;

    /// <summary>
    /// Card order follows this list, and BuildRows cuts it into rows of CardsPerRow. Each BratetoName
    /// is also the key looked up by SetEntry and GetProfileColor and the name sent to the board, so
    /// all three must use the same spelling. HasAlpha here should match the hasAlpha flag
    /// LoadProfile passes for the same entry.
    /// </summary>
    private readonly List<ColorEntry> _colorEntries = new()
    {
        new ColorEntry("color", "Blade", HasAlpha: true),
        new ColorEntry("fcolor", "Flash on Clash", HasAlpha: true),
        new ColorEntry("lcolor", "Lockup", HasAlpha: true),
        new ColorEntry("bcolor", "Bolt", HasAlpha: true),
        new ColorEntry("xcolor", "Crystal", HasAlpha: true),
        new ColorEntry("ecolor", "Fx", HasAlpha: false),
        new ColorEntry("kcolor", "Flicker", HasAlpha: false),
        new ColorEntry("tcolor", "Stab", HasAlpha: false),
        new ColorEntry("dcolor", "Drag", HasAlpha: false),
    };

    /// <summary>
    /// Holds row objects that point to the same ColorEntry instances as _colorEntries, so SetEntry
    /// updates are visible through the rows. It is replaced in OnInitialized before the first
    /// render.
    /// </summary>
    private List<ColorRow>? _colorRows = new();

    /// <summary>
    /// Draws the header (label, rename, save, close), then the card rows, then two groups of four
    /// mix checkboxes. If no profile is selected it draws only a prompt and returns early.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<MudPaper>(0);
        __builder.AddComponentParameter(1, "Class", "brateto-color-editor");
        __builder.AddComponentParameter(2, "Square", true);
        __builder.AddComponentParameter(3, "Elevation", 0);
        __builder.AddAttribute(4, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder2) =>
        {
            // Empty state: nothing below runs, so stale card colors or bits from an earlier
            // profile are never shown.
            if (_profile == null)
            {
                __builder2.OpenElement(5, "div");
                __builder2.AddAttribute(6, "class", "brateto-config-empty");
                __builder2.OpenComponent<MudText>(7);
                __builder2.AddComponentParameter(8, "Typo", MudBlazor.Typo.subtitle1);
                __builder2.AddAttribute(9, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder3) =>
                {
                    __builder3.AddContent(10, "Select a color profile from the left panel to edit.");
                }));
                __builder2.CloseComponent();
                __builder2.CloseElement();
                return;
            }

            __builder2.OpenElement(11, "div");
            __builder2.AddAttribute(12, "class", "brateto-config-header");
            __builder2.OpenElement(13, "div");
            __builder2.AddAttribute(14, "style", "display:flex;align-items:center;gap:8px;");
            __builder2.OpenElement(15, "div");
            __builder2.OpenComponent<MudText>(16);
            __builder2.AddComponentParameter(17, "Typo", MudBlazor.Typo.h6);
            __builder2.AddAttribute(18, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder3) =>
            {
                __builder3.AddContent(19, ProfileLabel);
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(20, "\r\n                    ");
            __builder2.OpenComponent<MudText>(21);
            __builder2.AddComponentParameter(22, "Typo", MudBlazor.Typo.button);
            __builder2.AddComponentParameter(23, "Class", "brateto-muted");
            __builder2.AddAttribute(24, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder3) =>
            {
                __builder3.AddContent(25, "Color profile");
            }));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(26, "\r\n                ");
            __builder2.OpenComponent<MudIconButton>(27);
            __builder2.AddComponentParameter(28, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>");
            __builder2.AddComponentParameter(29, "Size", MudBlazor.Size.Small);
            __builder2.AddComponentParameter(30, "Color", MudBlazor.Color.Primary);
            __builder2.AddComponentParameter(31, "Title", "Rename profile");
            // Rename, Save and Close all act on the current _profile. Only Rename and Close change
            // what is selected or displayed.
            __builder2.AddComponentParameter(32, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenRenameDialogAsync));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(33, "\r\n            ");
            __builder2.OpenElement(34, "div");
            __builder2.AddAttribute(35, "class", "brateto-config-actions");
            __builder2.OpenComponent<MudButton>(36);
            __builder2.AddComponentParameter(37, "Variant", MudBlazor.Variant.Filled);
            __builder2.AddComponentParameter(38, "Color", MudBlazor.Color.Primary);
            __builder2.AddComponentParameter(39, "Size", MudBlazor.Size.Small);
            __builder2.AddComponentParameter(40, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            __builder2.AddAttribute(41, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder3) =>
            {
                __builder3.AddContent(42, "Save changes to BRATETO");
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(43, "\r\n                ");
            __builder2.OpenComponent<MudIconButton>(44);
            __builder2.AddComponentParameter(45, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z\"/>");
            __builder2.AddComponentParameter(46, "Size", MudBlazor.Size.Small);
            __builder2.AddComponentParameter(47, "Color", MudBlazor.Color.Default);
            __builder2.AddComponentParameter(48, "Title", "Close editor");
            __builder2.AddComponentParameter(49, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseEditor));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.OpenElement(50, "div");
            __builder2.AddAttribute(51, "class", "brateto-color-editor-body");
            __builder2.OpenComponent<MudText>(52);
            __builder2.AddComponentParameter(53, "Typo", MudBlazor.Typo.caption);
            __builder2.AddComponentParameter(54, "Class", "brateto-panel-subtitle");
            __builder2.AddAttribute(55, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder3) =>
            {
                __builder3.AddContent(56, "COLORS");
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(57, "\r\n            ");
            __builder2.OpenElement(58, "div");
            __builder2.AddAttribute(59, "class", "brateto-color-rows");
            // Each row is one grid. All cards in the expanded row get the active class and a
            // picker, not just the card that was clicked.
            foreach (var row in _colorRows)
            {
                var isExpanded = row.RowIndex == _expandedRow;
                __builder2.OpenElement(60, "div");
                __builder2.AddAttribute(61, "class", "brateto-color-grid");
                foreach (var entry in row.Entries)
                {
                    __builder2.OpenElement(62, "div");
                    __builder2.AddAttribute(63, "class", "brateto-color-card " + (isExpanded ? "brateto-color-card--active" : ""));
                    // Clicking any card toggles its whole row. Clicking a card in the open row
                    // closes it, and clicking another row moves the expansion there.
                    __builder2.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                    {
                        ToggleExpandRow(row.RowIndex);
                    }));
                    __builder2.OpenElement(65, "div");
                    __builder2.AddAttribute(66, "class", "brateto-color-card-header");
                    __builder2.OpenElement(67, "div");
                    __builder2.AddAttribute(68, "class", "brateto-color-swatch");
                    // The swatch shows only R, G and B, so a card's alpha (W) value never changes
                    // its swatch.
                    __builder2.AddAttribute(69, "style", "background: " + GetSwatchColor(entry) + ";");
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(70, "\r\n                                    ");
                    __builder2.OpenElement(71, "div");
                    __builder2.AddAttribute(72, "class", "brateto-color-card-label");
                    __builder2.OpenComponent<MudText>(73);
                    __builder2.AddComponentParameter(74, "Typo", MudBlazor.Typo.subtitle2);
                    __builder2.AddAttribute(75, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder3) =>
                    {
                        __builder3.AddContent(76, entry.Label);
                    }));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(77, "\r\n                                        ");
                    __builder2.OpenComponent<MudText>(78);
                    __builder2.AddComponentParameter(79, "Typo", MudBlazor.Typo.button);
                    __builder2.AddComponentParameter(80, "Class", "brateto-muted");
                    __builder2.AddAttribute(81, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder3) =>
                    {
                        // Shows the key name under the friendly label. This is the same string
                        // used in the device command for this entry.
                        __builder3.AddContent(82, entry.BratetoName);
                    }));
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(83, "\r\n                                    ");
                    __builder2.OpenComponent<MudIcon>(84);
                    __builder2.AddComponentParameter(85, "Icon", isExpanded ? "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 8l-6 6 1.41 1.41L12 10.83l4.59 4.58L18 14z\"/>" : "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M16.59 8.59L12 13.17 7.41 8.59 6 10l6 6 6-6z\"/>");
                    __builder2.AddComponentParameter(86, "Size", MudBlazor.Size.Small);
                    __builder2.AddComponentParameter(87, "Class", "brateto-color-card-chevron");
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                    // The picker exists only while its row is expanded. Collapsing the row removes
                    // it, and reopening builds it from entry.MudColor.
                    if (isExpanded)
                    {
                        __builder2.OpenElement(88, "div");
                        __builder2.AddAttribute(89, "class", "brateto-color-card-picker");
                        // Stops clicks inside the picker from reaching the card's onclick, which
                        // would otherwise collapse the row while a color is being dragged.
                        __builder2.AddEventStopPropagationAttribute(90, "onclick", true);
                        __builder2.OpenComponent<MudColorPicker>(91);
                        __builder2.AddComponentParameter(92, "DisableToolbar", "true");
                        // Entries without alpha hide the alpha slider. Their alpha stays at 255
                        // from SetEntry and is sent as 0 by OnColorChanged.
                        __builder2.AddComponentParameter(93, "DisableAlpha", !entry.HasAlpha);
                        __builder2.AddComponentParameter(94, "DisableColorField", "false");
                        __builder2.AddComponentParameter(95, "DisablePreview", "false");
                        __builder2.AddComponentParameter(96, "DisableSliders", "false");
                        __builder2.AddComponentParameter(97, "DisableInputs", "false");
                        __builder2.AddComponentParameter(98, "DisableModeSwitch", "true");
                        __builder2.AddComponentParameter(99, "ColorPickerMode", MudBlazor.ColorPickerMode.RGB);
                        __builder2.AddComponentParameter(100, "PickerVariant", MudBlazor.PickerVariant.Static);
                        __builder2.AddComponentParameter(101, "Value", entry.MudColor);
                        // The picker's value flows back through OnColorChanged, which stores it on
                        // the entry and forwards it to the profile and the device.
                        __builder2.AddComponentParameter(102, "ValueChanged", EventCallback.Factory.Create<MudBlazor.Utilities.MudColor>(this, (MudBlazor.Utilities.MudColor newColor) =>
                        {
                            OnColorChanged(entry, newColor);
                        }));
                        __builder2.CloseComponent();
                        __builder2.CloseElement();
                    }
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
            __builder2.AddMarkupContent(103, "\r\n\r\n            ");
            __builder2.OpenComponent<MudText>(104);
            __builder2.AddComponentParameter(105, "Typo", MudBlazor.Typo.caption);
            __builder2.AddComponentParameter(106, "Class", "brateto-panel-subtitle mt-4");
            __builder2.AddAttribute(107, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder3) =>
            {
                __builder3.AddContent(108, "MIX OPTIONS");
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(109, "\r\n            ");
            __builder2.OpenElement(110, "div");
            __builder2.AddAttribute(111, "class", "brateto-color-mix-section");
            __builder2.OpenElement(112, "div");
            __builder2.AddAttribute(113, "class", "brateto-color-mix-group");
            __builder2.OpenComponent<MudText>(114);
            __builder2.AddComponentParameter(115, "Typo", MudBlazor.Typo.subtitle2);
            __builder2.AddComponentParameter(116, "Class", "brateto-color-mix-title");
            __builder2.AddAttribute(117, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder3) =>
            {
                __builder3.AddContent(118, "Flash on Clash");
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(119, "\r\n                    ");
            __builder2.OpenElement(120, "div");
            __builder2.AddAttribute(121, "class", "brateto-color-mix-toggles");
            // Builds four checkboxes labeled 1 to 4, bound to _focBits[0] through _focBits[3].
            for (int i = 0; i < 4; i++)
            {
                // A for-loop variable is shared across iterations, so each lambda captures this
                // per-iteration copy. Without it, every checkbox would call OnFocToggle with 4.
                int idx = i;
                __builder2.OpenComponent<ZalmeVan.MauiConfigurator.Components.Shared.BratetoCheckBox>(122);
                __builder2.AddComponentParameter(123, "Value", _focBits[idx]);
                __builder2.AddComponentParameter(124, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool v) =>
                {
                    OnFocToggle(idx, v);
                }));
                __builder2.AddComponentParameter(125, "Label", $"{idx + 1}");
                __builder2.CloseComponent();
            }
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(126, "\r\n                ");
            __builder2.OpenElement(127, "div");
            __builder2.AddAttribute(128, "class", "brateto-color-mix-group");
            __builder2.OpenComponent<MudText>(129);
            __builder2.AddComponentParameter(130, "Typo", MudBlazor.Typo.subtitle2);
            __builder2.AddComponentParameter(131, "Class", "brateto-color-mix-title");
            __builder2.AddAttribute(132, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder3) =>
            {
                __builder3.AddContent(133, "Trident");
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(134, "\r\n                    ");
            __builder2.OpenElement(135, "div");
            __builder2.AddAttribute(136, "class", "brateto-color-mix-toggles");
            // Same pattern as the flash group, bound to _triBits and OnTriToggle.
            for (int i = 0; i < 4; i++)
            {
                int idx = i;
                __builder2.OpenComponent<ZalmeVan.MauiConfigurator.Components.Shared.BratetoCheckBox>(137);
                __builder2.AddComponentParameter(138, "Value", _triBits[idx]);
                __builder2.AddComponentParameter(139, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool v) =>
                {
                    OnTriToggle(idx, v);
                }));
                __builder2.AddComponentParameter(140, "Label", $"{idx + 1}");
                __builder2.CloseComponent();
            }
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Pairs each entry with its position and groups by position / CardsPerRow. With nine entries
    /// and 3 per row, indexes 0-2, 3-5 and 6-8 become rows 0, 1 and 2; "xcolor" at index 4 lands in
    /// row 1. The group key becomes RowIndex, which ToggleExpandRow compares against.
    /// </summary>
    private void BuildRows()
    {
        _colorRows = _colorEntries
            .Select((entry, idx) => (entry, idx))
            .GroupBy(x => x.idx / CardsPerRow)
            .Select(g => new ColorRow(g.Key, g.Select(x => x.entry).ToList()))
            .ToList();
    }

    /// <summary>
    /// A non-blank Name wins. Otherwise a positive VisibleIndex gives "Color {VisibleIndex}", and
    /// failing that the zero-based Index is shown one-based. For example, with a blank name,
    /// VisibleIndex 0 and Index 2 the label is "Color 3", while VisibleIndex 5 gives "Color 5".
    /// </summary>
    private string ProfileLabel => string.IsNullOrWhiteSpace(_profile?.Name)
        ? _profile?.VisibleIndex > 0 ? $"Color {_profile.VisibleIndex}" : $"Color {(_profile?.Index ?? 0) + 1}"
        : _profile.Name;

    /// <summary>
    /// Rows are built before the first render needs them. LoadProfile then fills the ColorEntry
    /// objects those rows already reference.
    /// </summary>
    protected override void OnInitialized()
    {
        BuildRows();
        LoadProfile();
        EditorState.Changed += OnEditorStateChanged;
    }

    /// <summary>
    /// Runs whenever the editor state changes, including a new selection or a cleared one.
    /// InvokeAsync moves the re-render onto the renderer's context, since the event may be raised
    /// from elsewhere.
    /// </summary>
    private void OnEditorStateChanged(object? sender, EventArgs e)
    {
        LoadProfile();
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// On a null selection it returns without touching cards or bits, and the render shows the
    /// empty state. Otherwise it sets _settingColors around the copy so the copy is not echoed back
    /// to the device.
    /// </summary>
    private void LoadProfile()
    {
        _profile = EditorState.SelectedColorProfile;
        if (_profile == null)
            return;

        _settingColors = true;
        _profileName = _profile.Name ?? string.Empty;

        // These hasAlpha flags must match the HasAlpha values in _colorEntries. If they differ,
        // the picker's alpha slider and the loaded alpha disagree.
        SetEntry("color", _profile.Color, hasAlpha: true);
        SetEntry("fcolor", _profile.FColor, hasAlpha: true);
        SetEntry("lcolor", _profile.LColor, hasAlpha: true);
        SetEntry("bcolor", _profile.BColor, hasAlpha: true);
        SetEntry("xcolor", _profile.XColor, hasAlpha: true);
        SetEntry("ecolor", _profile.EColor, hasAlpha: false);
        SetEntry("kcolor", _profile.KColor, hasAlpha: false);
        SetEntry("tcolor", _profile.TColor, hasAlpha: false);
        SetEntry("dcolor", _profile.DColor, hasAlpha: false);

        // Both arrays are reset before parsing, so a missing or short mix string shows all four
        // boxes unchecked.
        ParseMixBits(_profile.MColor, _focBits);
        ParseMixBits(_profile.Tridentm, _triBits);

        _settingColors = false;
    }

    /// <summary>
    /// Finds the card by key and sets its MudColor from the profile's RgbColor, using
    /// RgbColor.ConvertToRgbScale for each channel. An unknown key does nothing. A null color shows
    /// as opaque black. An entry without alpha is forced to 255 so its picker shows it opaque.
    /// </summary>
    private void SetEntry(string bratetoName, RgbColor? rgb, bool hasAlpha)
    {
        var entry = _colorEntries.FirstOrDefault(e => e.BratetoName == bratetoName);
        if (entry == null)
            return;

        if (rgb == null)
        {
            entry.MudColor = new MudColor(0, 0, 0, 255);
            return;
        }

        int r = RgbColor.ConvertToRgbScale(rgb.R);
        int g = RgbColor.ConvertToRgbScale(rgb.G);
        int b = RgbColor.ConvertToRgbScale(rgb.B);
        int a = hasAlpha ? RgbColor.ConvertToRgbScale(rgb.W) : 255;

        entry.MudColor = new MudColor(r, g, b, a);
    }

    /// <summary>
    /// Reads only the first four characters. A character counts as set only if it parses as the
    /// digit 1. For example, "1010" gives true,false,true,false, "1x21" gives
    /// true,false,false,true, and "12" (too short) leaves all four false. Characters past the
    /// fourth are ignored.
    /// </summary>
    private static void ParseMixBits(string value, bool[] bits)
    {
        for (int i = 0; i < 4; i++)
            bits[i] = false;

        if (string.IsNullOrEmpty(value) || value.Length < 4)
            return;

        for (int i = 0; i < 4; i++)
        {
            if (int.TryParse(value[i].ToString(), out var digit))
                bits[i] = digit == 1;
        }
    }

    private string GetSwatchColor(ColorEntry entry)
    {
        var c = entry.MudColor;
        return $"rgb({c.R}, {c.G}, {c.B})";
    }

    /// <summary>
    /// Tapping the open row sets -1 and closes it. Any other row becomes the only open one.
    /// </summary>
    private void ToggleExpandRow(int rowIndex)
    {
        _expandedRow = _expandedRow == rowIndex ? -1 : rowIndex;
    }

    /// <summary>
    /// The card is always updated so the picker keeps the value. After the _settingColors and
    /// null-profile checks, the channels are converted with ConvertToBRATETOScale. For an entry
    /// without alpha, the profile's W is left untouched but 0 is sent. For example, editing
    /// "ecolor" sends "ecolor=r,g,b,0".
    /// </summary>
    private void OnColorChanged(ColorEntry entry, MudColor newColor)
    {
        entry.MudColor = newColor;
        if (_settingColors || _profile == null)
            return;

        int r = RgbColor.ConvertToBRATETOScale(newColor.R);
        int g = RgbColor.ConvertToBRATETOScale(newColor.G);
        int b = RgbColor.ConvertToBRATETOScale(newColor.B);
        int w = entry.HasAlpha ? RgbColor.ConvertToBRATETOScale(newColor.A) : 0;

        // GetProfileColor returns null for an unknown key or a profile color that was never set.
        // In that case the profile is not updated, but the command is still sent.
        var profileColor = GetProfileColor(entry.BratetoName);
        if (profileColor != null)
        {
            profileColor.R = r;
            profileColor.G = g;
            profileColor.B = b;
            if (entry.HasAlpha)
                profileColor.W = w;
        }

        if (ConnectionState.TryGetTransport(out var transport))
            transport.SendRaw($"{entry.BratetoName}={r},{g},{b},{w}");
    }

    /// <summary>
    /// Maps each key in _colorEntries to the matching RgbColor on the profile. A new entry needs an
    /// arm here and a SetEntry call in LoadProfile, or its edits never reach the profile.
    /// </summary>
    private RgbColor? GetProfileColor(string bratetoName) => bratetoName switch
    {
        "color" => _profile?.Color,
        "fcolor" => _profile?.FColor,
        "lcolor" => _profile?.LColor,
        "bcolor" => _profile?.BColor,
        "xcolor" => _profile?.XColor,
        "ecolor" => _profile?.EColor,
        "kcolor" => _profile?.KColor,
        "tcolor" => _profile?.TColor,
        "dcolor" => _profile?.DColor,
        _ => null
    };

    /// <summary>
    /// Rebuilds the whole four-character string from all flags, not just the changed one. For
    /// example, flags true,false,false,true give "1001", stored in MColor and sent as
    /// "mcolor=1001".
    /// </summary>
    private void OnFocToggle(int index, bool value)
    {
        _focBits[index] = value;
        var mixString = string.Concat(_focBits.Select(b => b ? "1" : "0"));
        if (_profile != null)
            _profile.MColor = mixString;

        if (ConnectionState.TryGetTransport(out var transport))
            transport.SendRaw($"mcolor={mixString}");
    }

    /// <summary>
    /// Same as OnFocToggle, but it writes Tridentm and sends "tridentm=" followed by the four
    /// digits.
    /// </summary>
    private void OnTriToggle(int index, bool value)
    {
        _triBits[index] = value;
        var mixString = string.Concat(_triBits.Select(b => b ? "1" : "0"));
        if (_profile != null)
            _profile.Tridentm = mixString;

        if (ConnectionState.TryGetTransport(out var transport))
            transport.SendRaw($"tridentm={mixString}");
    }

    /// <summary>
    /// Opens the rename dialog seeded with _profileName and waits for it to close. A null or
    /// canceled result changes nothing. Non-string data becomes an empty name. On success the name
    /// goes into both fields, is sent as "cname=" plus the name when connected, and ProfileState is
    /// notified so other listeners refresh.
    /// </summary>
    private async Task OpenRenameDialogAsync()
    {
        if (_profile == null)
            return;

        var parameters = new DialogParameters<RenameProfileDialog>
        {
            { x => x.CurrentName, _profileName }
        };

        var options = new DialogOptions
        {
            CloseOnEscapeKey = true,
            MaxWidth = MaxWidth.Small,
            FullWidth = false
        };

        var dialog = await DialogService.ShowAsync<RenameProfileDialog>("Rename profile", parameters, options);
        var result = await dialog.Result;

        if (result == null || result.Canceled)
            return;

        var newName = result.Data as string ?? string.Empty;
        _profileName = newName;
        _profile.Name = newName;

        if (ConnectionState.TryGetTransport(out var transport))
            transport.SendRaw($"cname={newName}");

        ProfileState.NotifyChanged();
        // Needed because this method is not a render-triggering callback after the awaited dialog,
        // so the header label would otherwise keep the old name.
        StateHasChanged();
    }

    /// <summary>
    /// Colors, mix bits and names were already sent as they changed, so this only calls SaveConfig.
    /// Without a transport it warns and does nothing. It completes synchronously, returning a
    /// finished Task.
    /// </summary>
    private Task SaveAsync()
    {
        if (!ConnectionState.TryGetTransport(out var transport))
        {
            Snackbar.Add("Connect to a BRATETO device first.", Severity.Warning);
            return Task.CompletedTask;
        }

        transport.SaveConfig();
        Snackbar.Add("Color profile saved to BRATETO.", Severity.Success);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Clears the selection in the shared editor state. The resulting Changed event reloads a null
    /// profile and renders the empty state.
    /// </summary>
    private void CloseEditor()
    {
        EditorState.ClearSelection();
    }

    /// <summary>
    /// Removes the handler so EditorState no longer keeps this component reachable or calls
    /// LoadProfile on it after it leaves the page.
    /// </summary>
    public void Dispose()
    {
        EditorState.Changed -= OnEditorStateChanged;
    }

    /// <summary>
    /// The three constructor values describe a fixed card. MudColor is the only mutable part; it
    /// holds the picker value in 0-255 RGBA and starts as opaque black.
    /// </summary>
    private record ColorEntry(string BratetoName, string Label, bool HasAlpha)
    {
        public MudColor MudColor { get; set; } = new MudColor(0, 0, 0, 255);
    }

    /// <summary>
    /// RowIndex is the group key from BuildRows and is compared against _expandedRow. Entries
    /// shares its ColorEntry instances with _colorEntries.
    /// </summary>
    private record ColorRow(int RowIndex, List<ColorEntry> Entries);
}
