/*
 * Renders a panel that previews GraFx bitmaps for the selected blade profile, building its markup
 * by hand in BuildRenderTree rather than from a Razor template. GraFxState supplies every known
 * config and the configs linked to a profile, and EditorState supplies the selected profile;
 * LoadState and the two Changed handlers copy these into fields. Choosing a config fills
 * _activeBitmaps, and choosing a bitmap turns its pixel rows into a jagged string array that the
 * "grafxPreviewer" script draws and plays on the canvas. The script is set up once after the first
 * render with a DotNetObjectReference so it can report frames through OnFrameChanged, and Dispose
 * detaches the events and releases that reference.
 */
using ZalmeVan.FocusNet.Models;
using ZalmeVan.MauiConfigurator.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ZalmeVan.MauiConfigurator.Components.Editors
{
    /// <summary>
    /// Implements IDisposable so the framework calls Dispose when the component is removed, which
    /// lets it detach from the shared state services' Changed events and release the JS reference.
    /// </summary>
    public class GraFxPreviewer : ComponentBase, IDisposable
    {
        /// <summary>
        /// Injected services: LayoutState is used only by ClosePanel, JS carries every
        /// grafxPreviewer interop call, and ProfileState is injected but not read anywhere in this
        /// class.
        /// </summary>
        [Inject] private PanelLayoutState LayoutState { get; set; }
        [Inject] private IJSRuntime JS { get; set; }
        [Inject] private BratetoProfileStateService ProfileState { get; set; }
        [Inject] private BratetoConfigEditorStateService EditorState { get; set; }
        [Inject] private BratetoGraFxStateService GraFxState { get; set; }

        /// <summary>
        /// Inner SVG markup handed as the Icon value to MudIcon and MudIconButton, which wrap it in
        /// their own svg element.
        /// </summary>
        private const string HeaderIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M15 2c-2.71 0-5.05 1.54-6.22 3.78-1.28.67-2.34 1.72-3 3C3.54 9.95 2 12.29 2 15c0 3.87 3.13 7 7 7 2.71 0 5.05-1.54 6.22-3.78 1.28-.67 2.34-1.72 3-3C20.46 14.05 22 11.71 22 9c0-3.87-3.13-7-7-7zM9 20c-2.76 0-5-2.24-5-5 0-1.12.37-2.16 1-3 0 3.87 3.13 7 7 7-.84.63-1.88 1-3 1zm3-3c-2.76 0-5-2.24-5-5 0-1.12.37-2.16 1-3 0 3.86 3.13 6.99 7 7-.84.63-1.88 1-3 1zm4.7-3.3c-.53.19-1.1.3-1.7.3-2.76 0-5-2.24-5-5 0-.6.11-1.17.3-1.7.53-.19 1.1-.3 1.7-.3 2.76 0 5 2.24 5 5 0 .6-.11 1.17-.3 1.7zM19 12c0-3.86-3.13-6.99-7-7 .84-.63 1.87-1 3-1 2.76 0 5 2.24 5 5 0 1.12-.37 2.16-1 3z\"/><path d=\"M0 0h24v24H0zm0 0h24v24H0z\" fill=\"none\"/>";
        private const string CloseIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z\"/>";
        private const string PlayIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M8 5v14l11-7z\"/>";
        private const string StopIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 6h12v12H6z\"/>";
        private const string PrevIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 6h2v12H6zm3.5 6l8.5 6V6z\"/>";
        private const string NextIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 18l8.5-6L6 6v12zM16 6v12h2V6h-2z\"/>";
        private const string EmptyIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M21.9,21.9l-8.49-8.49l0,0L3.59,3.59l0,0L2.1,2.1L0.69,3.51L3,5.83V19c0,1.1,0.9,2,2,2h13.17l2.31,2.31L21.9,21.9z M5,18 l3.5-4.5l2.5,3.01L12.17,15l3,3H5z M21,18.17L5.83,3H19c1.1,0,2,0.9,2,2V18.17z\"/></g>";

        /// <summary>
        /// Created on the first render and passed to grafxPreviewer.init so the script can call
        /// OnFrameChanged; Dispose releases it and sets it to null.
        /// </summary>
        private DotNetObjectReference<GraFxPreviewer> _dotNetRef;
        /// <summary>
        /// Set only after init has completed, so a second after-render pass does not initialise
        /// again and Dispose only asks the script to dispose when init actually ran.
        /// </summary>
        private bool _jsInitialized;

        // --- Data ---
        private BladeProfile _selectedBladeProfile;
        /// <summary>
        /// Holds a GraFxConfig.Index value rather than a position in _allConfigs, and every lookup
        /// matches on Index; it starts at 0 before any config is chosen.
        /// </summary>
        private int _selectedConfigIndex;
        /// <summary>
        /// Starts as an empty array so the Count checks in BuildRenderTree work before LoadState
        /// has run.
        /// </summary>
        private IReadOnlyList<GraFxLink> _linkedConfigs = System.Array.Empty<GraFxLink>();
        private ImmutableArray<GraFxConfig> _allConfigs = ImmutableArray<GraFxConfig>.Empty;
        /// <summary>
        /// Holds the full bitmap Name, which is the value of the bitmap MudSelect and the key for
        /// highlighting chips; only Path.GetFileName of it is displayed.
        /// </summary>
        private string _selectedBitmapName = string.Empty;
        /// <summary>
        /// Assigned the selected config's BitmapImages list itself rather than a copy, so it
        /// reflects whatever that list holds.
        /// </summary>
        private List<GraFxBitmap> _activeBitmaps = new List<GraFxBitmap>();
        /// <summary>
        /// Set by ResolveStage when a bitmap loads; while null, the stage info block is hidden and
        /// OnBitmapSelected sets a warning text.
        /// </summary>
        private GraFxStage _activeStage;
        private string _errorMsg = string.Empty;

        // --- Playback state ---
        private bool _isPlaying;
        /// <summary>
        /// Zero-based index of the bitmap row shown as the current frame; the footer adds 1 when
        /// displaying it.
        /// </summary>
        private int _currentFrame;
        /// <summary>
        /// Number of pixel rows in the loaded bitmap, with one row per frame; zero means nothing is
        /// loaded, and the step buttons then do nothing.
        /// </summary>
        private int _totalFrames;

        /// <summary>
        /// Sequence numbers are fixed literals tied to each source position, so the renderer can
        /// match elements between renders; a new element needs its own number, and an existing
        /// number should not be reused at a different position.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The outer div and the body div are closed by the two CloseElement calls at the end,
            // after the branch for configs versus the empty state.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "brateto-grafx-previewer");

            // --- Header ---
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "brateto-grafx-header");
            builder.OpenComponent<MudIcon>(4);
            builder.AddComponentParameter(5, "Icon", HeaderIcon);
            builder.AddComponentParameter(6, "Size", Size.Small);
            builder.AddComponentParameter(7, "Class", "brateto-grafx-header-icon");
            builder.CloseComponent();
            builder.OpenComponent<MudText>(9);
            builder.AddComponentParameter(10, "Typo", Typo.subtitle1);
            builder.AddComponentParameter(11, "Class", "brateto-panel-title");
            builder.AddAttribute(12, "ChildContent", (RenderFragment)(b => b.AddContent(13, "GraFx Previewer")));
            builder.CloseComponent();
            builder.OpenComponent<MudSpacer>(15);
            builder.CloseComponent();
            builder.OpenComponent<MudIconButton>(17);
            builder.AddComponentParameter(18, "Icon", CloseIcon);
            builder.AddComponentParameter(19, "Size", Size.Small);
            builder.AddComponentParameter(20, "Color", Color.Default);
            builder.AddComponentParameter(21, "Title", "Close panel");
            builder.AddComponentParameter(22, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePanel));
            builder.CloseComponent();
            builder.CloseElement();

            // --- Body ---
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "brateto-grafx-body");

            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "brateto-grafx-link-status");
            // The link status has three states: no profile selected shows an info alert, a profile
            // with no links shows a warning, and a profile with links shows a success alert
            // followed by one chip per link.
            if (_selectedBladeProfile == null)
            {
                builder.OpenComponent<MudAlert>(28);
                builder.AddComponentParameter(29, "Severity", Severity.Info);
                builder.AddComponentParameter(30, "Dense", true);
                builder.AddComponentParameter(31, "NoIcon", false);
                builder.AddComponentParameter(32, "Class", "brateto-grafx-alert");
                builder.AddAttribute(33, "ChildContent", (RenderFragment)(b =>
                    b.AddContent(34, "Select a blade profile from the left panel to check for linked GraFx folders.")));
                builder.CloseComponent();
            }
            else if (_linkedConfigs.Count == 0)
            {
                // The warning's markup text contains a line break and an HTML entity, so it goes
                // through AddMarkupContent rather than AddContent, which would escape it.
                builder.OpenComponent<MudAlert>(35);
                builder.AddComponentParameter(36, "Severity", Severity.Warning);
                builder.AddComponentParameter(37, "Dense", true);
                builder.AddComponentParameter(38, "NoIcon", false);
                builder.AddComponentParameter(39, "Class", "brateto-grafx-alert");
                builder.AddAttribute(40, "ChildContent", (RenderFragment)(b =>
                {
                    b.OpenElement(41, "strong");
                    b.AddContent(42, _selectedBladeProfile.Name);
                    b.CloseElement();
                    b.AddMarkupContent(43, " &mdash; No GraFx folder linked to this blade profile.<br>");
                    b.OpenComponent<MudText>(44);
                    b.AddComponentParameter(45, "Typo", Typo.caption);
                    b.AddAttribute(46, "ChildContent", (RenderFragment)(b2 =>
                        b2.AddContent(47, "Checked: style_grafx1, style_grafx2, style_grafx3")));
                    b.CloseComponent();
                }));
                builder.CloseComponent();

                // The count of all folders is shown even when none is linked, because the selector
                // below still lists every folder from _allConfigs.
                if (_allConfigs.Length > 0)
                {
                    builder.OpenComponent<MudText>(48);
                    builder.AddComponentParameter(49, "Typo", Typo.caption);
                    builder.AddComponentParameter(50, "Class", "brateto-muted mt-1");
                    builder.AddAttribute(51, "ChildContent", (RenderFragment)(b =>
                    {
                        b.AddContent(52, _allConfigs.Length);
                        b.AddContent(53, " GraFx folder(s) available on SD card. You can browse them below.");
                    }));
                    builder.CloseComponent();
                }
            }
            else
            {
                builder.OpenComponent<MudAlert>(54);
                builder.AddComponentParameter(55, "Severity", Severity.Success);
                builder.AddComponentParameter(56, "Dense", true);
                builder.AddComponentParameter(57, "NoIcon", false);
                builder.AddComponentParameter(58, "Class", "brateto-grafx-alert");
                builder.AddAttribute(59, "ChildContent", (RenderFragment)(b =>
                {
                    b.OpenElement(60, "strong");
                    b.AddContent(61, _selectedBladeProfile.Name);
                    b.CloseElement();
                    b.AddContent(62, " — ");
                    b.AddContent(63, _linkedConfigs.Count);
                    b.AddContent(64, " GraFx link(s) found:");
                }));
                builder.CloseComponent();

                builder.OpenElement(66, "div");
                builder.AddAttribute(67, "class", "brateto-grafx-links");
                // A chip is highlighted when its config Index equals _selectedConfigIndex. The
                // click lambda captures the loop variable, and C# gives each foreach iteration its
                // own copy, so each chip passes its own link.
                foreach (var link in _linkedConfigs)
                {
                    // If two links point to the same config Index, both chips are highlighted
                    // together.
                    bool isSelected = link.Config.Index == _selectedConfigIndex;
                    builder.OpenComponent<MudChip<string>>(68);
                    builder.AddComponentParameter(69, "Size", (Size?)Size.Small);
                    builder.AddComponentParameter(70, "Color", (Color?)(isSelected ? Color.Primary : Color.Default));
                    builder.AddComponentParameter(71, "Variant", (Variant?)(isSelected ? Variant.Filled : Variant.Outlined));
                    builder.AddComponentParameter(72, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnLinkChipClicked(link)));
                    builder.AddAttribute(73, "ChildContent", (RenderFragment)(b =>
                    {
                        b.OpenElement(74, "strong");
                        b.AddContent(75, link.ChannelLabel);
                        b.CloseElement();
                        b.AddContent(76, ": ");
                        b.AddContent(77, link.Config.Name);
                        b.OpenComponent<MudText>(79);
                        b.AddComponentParameter(80, "Typo", Typo.caption);
                        b.AddComponentParameter(81, "Class", "ml-1 brateto-muted");
                        b.AddAttribute(82, "ChildContent", (RenderFragment)(b2 =>
                        {
                            b2.AddContent(83, "(");
                            b2.AddContent(84, link.PropertyName);
                            b2.AddContent(85, ")");
                        }));
                        b.CloseComponent();
                    }));
                    builder.CloseComponent();
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            // The selectors, canvas and playback controls appear only when at least one folder has
            // been read; otherwise the empty-state block in the else branch is shown.
            if (_allConfigs.Length > 0)
            {
                // --- Selectors ---
                builder.OpenElement(86, "div");
                builder.AddAttribute(87, "class", "brateto-grafx-selector");
                builder.OpenComponent<MudSelect<int>>(88);
                // The select's Value is a config Index and ValueChanged goes to OnConfigSelected,
                // so selection changes pass through that handler rather than a two-way binding.
                builder.AddComponentParameter(89, "Value", _selectedConfigIndex);
                builder.AddComponentParameter(90, "ValueChanged", EventCallback.Factory.Create<int>(this, OnConfigSelected));
                builder.AddComponentParameter(91, "Label", "GraFx Folder");
                builder.AddComponentParameter(92, "Variant", Variant.Outlined);
                builder.AddComponentParameter(93, "Dense", true);
                builder.AddComponentParameter(94, "Class", "brateto-grafx-select");
                builder.AddAttribute(95, "ChildContent", (RenderFragment)(b =>
                {
                    foreach (var config in _allConfigs)
                    {
                        b.OpenComponent<MudSelectItem<int>>(96);
                        b.AddComponentParameter(97, "Value", config.Index);
                        b.AddAttribute(98, "ChildContent", (RenderFragment)(b2 =>
                        {
                            b2.AddContent(99, config.Name);
                            b2.AddContent(100, " (");
                            // When BitmapImages is null, the nullable count renders as empty text,
                            // and the item reads as "Name ( bitmaps)".
                            b2.AddContent(101, config.BitmapImages?.Count);
                            b2.AddContent(102, " bitmaps)");
                        }));
                        b.CloseComponent();
                    }
                }));
                builder.CloseComponent();

                // The bitmap selector appears only when the current config has bitmaps, so its
                // options always come from _activeBitmaps.
                if (_activeBitmaps.Count > 0)
                {
                    builder.OpenComponent<MudSelect<string>>(103);
                    builder.AddComponentParameter(104, "Value", _selectedBitmapName);
                    builder.AddComponentParameter(105, "ValueChanged", EventCallback.Factory.Create<string>(this, OnBitmapSelected));
                    builder.AddComponentParameter(106, "Label", "Bitmap");
                    builder.AddComponentParameter(107, "Variant", Variant.Outlined);
                    builder.AddComponentParameter(108, "Dense", true);
                    builder.AddComponentParameter(109, "Class", "brateto-grafx-select");
                    builder.AddAttribute(110, "ChildContent", (RenderFragment)(b =>
                    {
                        foreach (var bmp in _activeBitmaps)
                        {
                            b.OpenComponent<MudSelectItem<string>>(111);
                            b.AddComponentParameter(112, "Value", bmp.Name);
                            b.AddAttribute(113, "ChildContent", (RenderFragment)(b2 =>
                                b2.AddContent(114, Path.GetFileName(bmp.Name))));
                            b.CloseComponent();
                        }
                    }));
                    builder.CloseComponent();
                }
                builder.CloseElement();

                // --- Stage info ---
                if (_activeStage != null)
                {
                    // The stage block shows the stage ResolveStage matched for the current bitmap,
                    // along with its delay and repeat count.
                    builder.OpenElement(115, "div");
                    builder.AddAttribute(116, "class", "brateto-grafx-stage-info");
                    builder.OpenComponent<MudChip<string>>(117);
                    builder.AddComponentParameter(118, "Size", (Size?)Size.Small);
                    builder.AddComponentParameter(119, "Color", (Color?)Color.Primary);
                    builder.AddAttribute(120, "ChildContent", (RenderFragment)(b => b.AddContent(121, _activeStage.Name)));
                    builder.CloseComponent();
                    builder.OpenComponent<MudText>(123);
                    builder.AddComponentParameter(124, "Typo", Typo.caption);
                    builder.AddComponentParameter(125, "Class", "brateto-muted");
                    builder.AddAttribute(126, "ChildContent", (RenderFragment)(b =>
                    {
                        b.AddContent(127, "Delay: ");
                        // The "25ms (default)" text matches the fallback delay OnBitmapSelected
                        // sends to the script when the stage is missing or its Delay is not
                        // positive.
                        b.AddContent(128, _activeStage.Delay > 0 ? $"{_activeStage.Delay}ms" : "25ms (default)");
                    }));
                    builder.CloseComponent();
                    // The repeat line appears only for a positive Many value, so zero or negative
                    // values are hidden.
                    if (_activeStage.Many > 0)
                    {
                        builder.OpenComponent<MudText>(129);
                        builder.AddComponentParameter(130, "Typo", Typo.caption);
                        builder.AddComponentParameter(131, "Class", "brateto-muted");
                        builder.AddAttribute(132, "ChildContent", (RenderFragment)(b =>
                        {
                            b.AddContent(133, "Repeats: ");
                            b.AddContent(134, _activeStage.Many);
                        }));
                        builder.CloseComponent();
                    }
                    builder.CloseElement();
                }

                // --- Canvas ---
                builder.AddMarkupContent(135, "<div class=\"brateto-grafx-canvas-wrap\"><canvas id=\"grafxCanvas\" width=\"800\" height=\"125\" class=\"brateto-grafx-canvas\" style=\"border:1px solid #333; background:#111; border-radius:6px;\"></canvas></div>");

                // --- Playback controls ---
                builder.OpenElement(136, "div");
                builder.AddAttribute(137, "class", "brateto-grafx-controls");
                builder.OpenComponent<MudIconButton>(138);
                builder.AddComponentParameter(139, "Icon", PlayIcon);
                builder.AddComponentParameter(140, "Color", Color.Primary);
                builder.AddComponentParameter(141, "Size", Size.Small);
                builder.AddComponentParameter(142, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PlayAsync));
                // Play and the step buttons are disabled when there are no bitmaps, while Stop
                // depends only on _isPlaying.
                builder.AddComponentParameter(143, "Disabled", _activeBitmaps.Count == 0);
                builder.AddComponentParameter(144, "Title", "Play");
                builder.CloseComponent();
                builder.OpenComponent<MudIconButton>(146);
                builder.AddComponentParameter(147, "Icon", StopIcon);
                builder.AddComponentParameter(148, "Color", Color.Error);
                builder.AddComponentParameter(149, "Size", Size.Small);
                builder.AddComponentParameter(150, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, StopAsync));
                builder.AddComponentParameter(151, "Disabled", !_isPlaying);
                builder.AddComponentParameter(152, "Title", "Stop");
                builder.CloseComponent();
                builder.OpenComponent<MudIconButton>(154);
                builder.AddComponentParameter(155, "Icon", PrevIcon);
                builder.AddComponentParameter(156, "Color", Color.Default);
                builder.AddComponentParameter(157, "Size", Size.Small);
                builder.AddComponentParameter(158, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PrevFrameAsync));
                builder.AddComponentParameter(159, "Disabled", _activeBitmaps.Count == 0);
                builder.AddComponentParameter(160, "Title", "Previous frame");
                builder.CloseComponent();
                builder.OpenComponent<MudIconButton>(162);
                builder.AddComponentParameter(163, "Icon", NextIcon);
                builder.AddComponentParameter(164, "Color", Color.Default);
                builder.AddComponentParameter(165, "Size", Size.Small);
                builder.AddComponentParameter(166, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, NextFrameAsync));
                builder.AddComponentParameter(167, "Disabled", _activeBitmaps.Count == 0);
                builder.AddComponentParameter(168, "Title", "Next frame");
                builder.CloseComponent();
                builder.OpenComponent<MudText>(170);
                builder.AddComponentParameter(171, "Typo", Typo.caption);
                builder.AddComponentParameter(172, "Class", "brateto-muted ml-3");
                builder.AddAttribute(173, "ChildContent", (RenderFragment)(b =>
                {
                    b.AddContent(174, "Frame ");
                    // The display is one-based. For example, after loading a 10-row bitmap,
                    // _currentFrame is 9 and _totalFrames is 10, so it reads "Frame 10 / 10".
                    b.AddContent(175, _currentFrame + 1);
                    b.AddContent(176, " / ");
                    b.AddContent(177, _totalFrames);
                }));
                builder.CloseComponent();
                if (!string.IsNullOrEmpty(_errorMsg))
                {
                    builder.OpenComponent<MudText>(178);
                    builder.AddComponentParameter(179, "Typo", Typo.caption);
                    builder.AddComponentParameter(180, "Color", Color.Warning);
                    builder.AddComponentParameter(181, "Class", "ml-3");
                    builder.AddAttribute(182, "ChildContent", (RenderFragment)(b => b.AddContent(183, _errorMsg)));
                    builder.CloseComponent();
                }
                builder.CloseElement();

                // --- Bitmap list ---
                if (_activeBitmaps.Count > 0)
                {
                    // Chip list mirroring the bitmap selector. The highlight uses the same
                    // full-name comparison, so the chip and the select always agree on the
                    // selection.
                    builder.OpenElement(184, "div");
                    builder.AddAttribute(185, "class", "brateto-grafx-bitmap-list");
                    builder.OpenComponent<MudText>(186);
                    builder.AddComponentParameter(187, "Typo", Typo.subtitle2);
                    builder.AddComponentParameter(188, "Class", "brateto-grafx-section-title");
                    builder.AddAttribute(189, "ChildContent", (RenderFragment)(b =>
                    {
                        b.AddContent(190, "Bitmaps (");
                        b.AddContent(191, _activeBitmaps.Count);
                        b.AddContent(192, ")");
                    }));
                    builder.CloseComponent();
                    builder.OpenElement(194, "div");
                    builder.AddAttribute(195, "class", "brateto-grafx-bitmap-chips");
                    foreach (var bmp in _activeBitmaps)
                    {
                        var fileName = Path.GetFileName(bmp.Name);
                        bool isSelected = bmp.Name == _selectedBitmapName;
                        builder.OpenComponent<MudChip<string>>(196);
                        builder.AddComponentParameter(197, "Size", (Size?)Size.Small);
                        builder.AddComponentParameter(198, "Color", (Color?)(isSelected ? Color.Primary : Color.Default));
                        builder.AddComponentParameter(199, "Variant", (Variant?)(isSelected ? Variant.Filled : Variant.Outlined));
                        // The lambda returns the Task from OnBitmapSelected, so the EventCallback
                        // awaits the whole load before the component re-renders.
                        builder.AddComponentParameter(200, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnBitmapSelected(bmp.Name)));
                        builder.AddAttribute(201, "ChildContent", (RenderFragment)(b =>
                        {
                            b.AddContent(202, fileName);
                            b.OpenComponent<MudText>(204);
                            b.AddComponentParameter(205, "Typo", Typo.caption);
                            b.AddComponentParameter(206, "Class", "ml-1 brateto-muted");
                            b.AddAttribute(207, "ChildContent", (RenderFragment)(b2 =>
                            {
                                b2.AddContent(208, "(");
                                b2.AddContent(209, bmp.BitmapImage?.Width);
                                b2.AddContent(210, "x");
                                b2.AddContent(211, bmp.BitmapImage?.Height);
                                b2.AddContent(212, ")");
                            }));
                            b.CloseComponent();
                        }));
                        builder.CloseComponent();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            else
            {
                // Empty state, shown while GraFxState has no configs at all, whether or not a
                // profile is selected.
                builder.OpenElement(213, "div");
                builder.AddAttribute(214, "class", "brateto-grafx-empty");
                builder.OpenComponent<MudIcon>(215);
                builder.AddComponentParameter(216, "Icon", EmptyIcon);
                builder.AddComponentParameter(217, "Size", Size.Large);
                builder.AddComponentParameter(218, "Class", "brateto-muted");
                builder.CloseComponent();
                builder.OpenComponent<MudText>(220);
                builder.AddComponentParameter(221, "Typo", Typo.subtitle1);
                builder.AddComponentParameter(222, "Class", "brateto-muted");
                builder.AddAttribute(223, "ChildContent", (RenderFragment)(b => b.AddContent(224, "No GraFx data available")));
                builder.CloseComponent();
                builder.OpenComponent<MudText>(226);
                builder.AddComponentParameter(227, "Typo", Typo.body2);
                builder.AddComponentParameter(228, "Class", "brateto-muted");
                builder.AddAttribute(229, "ChildContent", (RenderFragment)(b => b.AddContent(230, "Read BRATETO data to load GraFx folders from the SD card.")));
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Subscribes before the first render and loads state at once, so the first render already
        /// reflects the current profile and configs; Dispose removes both handlers.
        /// </summary>
        protected override void OnInitialized()
        {
            GraFxState.Changed += OnGraFxStateChanged;
            EditorState.Changed += OnEditorStateChanged;
            LoadState();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Init runs only on the first render, because the canvas element with this id has to
            // be in the DOM before the script looks for it.
            if (firstRender && !_jsInitialized)
            {
                _dotNetRef = DotNetObjectReference.Create(this);
                // The second argument must match the id of the canvas markup written in
                // BuildRenderTree. That canvas is rendered only while _allConfigs is non-empty.
                await JS.InvokeVoidAsync("grafxPreviewer.init", _dotNetRef, "grafxCanvas");
                _jsInitialized = true;
            }
        }

        /// <summary>
        /// The event may be raised off the UI thread, so the reload and the re-render go through
        /// InvokeAsync.
        /// </summary>
        private void OnGraFxStateChanged(object sender, EventArgs e)
        {
            // Task from InvokeAsync is discarded, so the event raiser does not wait for the reload
            // or the re-render.
            InvokeAsync(() =>
            {
                LoadState();
                StateHasChanged();
            });
        }

        /// <summary>
        /// Unlike OnGraFxStateChanged, this handler does not call LoadState; it reloads links only
        /// when the selected profile differs from the one held before.
        /// </summary>
        private void OnEditorStateChanged(object sender, EventArgs e)
        {
            // The main config found during a read raises this off the UI thread.
            InvokeAsync(() =>
            {
                // When editor selection changes, refresh linked configs
                var prev = _selectedBladeProfile;
                // The previous value is kept in prev before this assignment so the comparison
                // below can detect a real change.
                _selectedBladeProfile = EditorState.SelectedBladeProfile;
                // When the profile is unchanged, or the new profile has no links, the current
                // folder, bitmaps and playback stay as they were and only a re-render happens.
                if (_selectedBladeProfile != prev)
                {
                    // The first linked config is selected and loaded unconditionally here, even if
                    // its Index equals the current one, so switching profiles always restarts the
                    // preview.
                    _linkedConfigs = GraFxState.GetLinkedGraFxConfigs(_selectedBladeProfile);
                    if (_linkedConfigs.Count > 0)
                    {
                        var first = _linkedConfigs[0].Config;
                        _selectedConfigIndex = first.Index;
                        LoadBitmapsForConfig(first);
                    }
                }
                StateHasChanged();
            });
        }

        /// <summary>
        /// Called from OnInitialized and from OnGraFxStateChanged. It refreshes all three data
        /// sources but reloads bitmaps only when the first link points to a different folder, so
        /// repeated state changes do not restart playback.
        /// </summary>
        private void LoadState()
        {
            // Replaces the whole config list on each call; _selectedConfigIndex is not checked
            // against the new list.
            _allConfigs = GraFxState.GraFxConfigs;
            _selectedBladeProfile = EditorState.SelectedBladeProfile;
            _linkedConfigs = GraFxState.GetLinkedGraFxConfigs(_selectedBladeProfile);

            // Auto-select first linked config
            if (_linkedConfigs.Count > 0)
            {
                var first = _linkedConfigs[0].Config;
                // For example, with folder 2 selected and the first link also at Index 2, nothing
                // reloads; if the first link moves to Index 3, folder 3's bitmaps load and
                // playback restarts.
                if (_selectedConfigIndex != first.Index)
                {
                    _selectedConfigIndex = first.Index;
                    LoadBitmapsForConfig(first);
                }
            }
        }

        /// <summary>
        /// Selects the folder behind a link chip. It mirrors OnConfigSelected but does not clear
        /// the canvas.
        /// </summary>
        private void OnLinkChipClicked(GraFxLink link)
        {
            _selectedConfigIndex = link.Config.Index;
            LoadBitmapsForConfig(link.Config);
            // Not awaited; the EventCallback from the chip also re-renders once this method
            // returns.
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Resets every per-bitmap field before the new folder is shown, so no stage, error text or
        /// frame counters carry over from the previous folder.
        /// </summary>
        private void LoadBitmapsForConfig(GraFxConfig config)
        {
            // A config with null BitmapImages gets a new empty list, so the Count checks across
            // the component never meet null.
            _activeBitmaps = config.BitmapImages ?? new List<GraFxBitmap>();
            _activeStage = null;
            _errorMsg = string.Empty;
            _totalFrames = 0;
            _currentFrame = 0;

            // With bitmaps present, the first one is selected and loaded; with none, the selection
            // is cleared and the counters stay at zero.
            if (_activeBitmaps.Count > 0)
            {
                _selectedBitmapName = _activeBitmaps[0].Name;
                // The first bitmap is loaded through InvokeAsync, so the JS interop and
                // StateHasChanged run on the renderer's context. The call is not awaited, so the
                // caller returns before the bitmap is loaded.
                _ = InvokeAsync(async () =>
                {
                    // _selectedBitmapName is read when this delegate runs, not when it is queued.
                    await OnBitmapSelected(_selectedBitmapName);
                    StateHasChanged();
                });
            }
            else
            {
                // Clearing the name hides the bitmap selector's value, and the empty
                // _activeBitmaps hides the selector itself.
                _selectedBitmapName = string.Empty;
            }
        }

        // --- Visual Callbacks ---
        private async Task OnConfigSelected(int configIndex)
        {
            // The index is stored before the lookup. If no config has this Index, the selection
            // changes but the bitmaps, stage and canvas are left as they were.
            _selectedConfigIndex = configIndex;
            var config = _allConfigs.FirstOrDefault(c => c.Index == configIndex);
            if (config != null)
            {
                LoadBitmapsForConfig(config);
                await JS.InvokeVoidAsync("grafxPreviewer.clearCanvas");
            }
        }

        /// <summary>
        /// Loads one bitmap into the script and starts playing it. Playback is stopped first, so
        /// the old animation does not run while the new rows are prepared.
        /// </summary>
        private async Task OnBitmapSelected(string bitmapName)
        {
            _selectedBitmapName = bitmapName;
            _isPlaying = false;
            await JS.InvokeVoidAsync("grafxPreviewer.stop");

            // The config is looked up again by Index, so a bitmap loads only while
            // _selectedConfigIndex names a config in _allConfigs.
            var config = _allConfigs.FirstOrDefault(c => c.Index == _selectedConfigIndex);
            var bitmap = _activeBitmaps.FirstOrDefault(b => b.Name == bitmapName);

            // Without PixelLines, or when the name is not in _activeBitmaps, nothing is sent;
            // playback stays stopped, and the frame counters keep their last values.
            if (config != null && bitmap?.PixelLines != null)
            {
                // Width comes from the decoded image's width, then from the entry count of the
                // first pixel row, then falls back to 170. For example, with no image data and a
                // first row of 144 entries, maxW is 144.
                int maxW = bitmap.BitmapImage?.Width ?? bitmap.PixelLines.Values.FirstOrDefault()?.Count ?? 170;
                // Height comes from the decoded image's height, or else from the number of rows in
                // PixelLines.
                int maxH = bitmap.BitmapImage?.Height ?? bitmap.PixelLines.Count;

                // Each pixel row is treated as one frame, so the frame count equals the height,
                // and the counter starts on the last row.
                _totalFrames = maxH;
                _currentFrame = maxH - 1;

                // The stage is chosen from keywords in the bitmap name, not from the folder
                // structure; see ResolveStage.
                _activeStage = ResolveStage(config, bitmapName);
                // A lifted comparison: when _activeStage is null, null > 0 is false, so the delay
                // also falls back to 25.
                int delay = (_activeStage?.Delay > 0 ? _activeStage.Delay : 25);
                // A missing stage only produces the warning text; the bitmap still loads and plays
                // with the default delay.
                _errorMsg = _activeStage == null ? "Stage configuration not found in GraFx config!" : string.Empty;

                // Builds a dense array of exactly maxH rows for the script. Rows missing from the
                // PixelLines dictionary become empty arrays, so row indexes stay aligned with
                // frame numbers.
                string[][] pixelLines = new string[maxH][];
                for (int y = 0; y < maxH; y++)
                {
                    // ToArray copies each row, so the array sent to the script does not share the
                    // lists held in PixelLines.
                    pixelLines[y] = bitmap.PixelLines.ContainsKey(y) ? bitmap.PixelLines[y].ToArray() : System.Array.Empty<string>();
                }

                // The rows, width and delay are sent together; play is called only after this
                // returns, so the script plays the new bitmap and not the previous one.
                await JS.InvokeVoidAsync("grafxPreviewer.loadBitmap", pixelLines, maxW, delay);

                // Set before the play call, so Stop becomes enabled in the re-render that follows
                // the event handler.
                _isPlaying = true;
                await JS.InvokeVoidAsync("grafxPreviewer.play");
            }
        }

        /// <summary>
        /// Maps a bitmap name to a stage by keyword. The checks run in a fixed order and the first
        /// hit wins, so a name with both "preon" and "normal" resolves to "preon".
        /// </summary>
        private GraFxStage ResolveStage(GraFxConfig config, string bitmapName)
        {
            // A config without stages resolves to null for every bitmap, which shows the "not
            // found" warning.
            if (config.Stages == null) return null;
            // Lowercasing makes the keyword checks case-insensitive. For example,
            // "Bitmaps/Normal_Loop.bmp" becomes "bitmaps/normal_loop.bmp" and matches "normal".
            var nameLower = bitmapName.ToLowerInvariant();
            string stageName = null;

            if (nameLower.Contains("preon")) stageName = "preon";
            else if (nameLower.Contains("poweron")) stageName = "poweron";
            else if (nameLower.Contains("normal")) stageName = "normal";
            else if (nameLower.Contains("poweroff")) stageName = "poweroff";
            else if (nameLower.Contains("postoff")) stageName = "postoff";
            else if (nameLower.Contains("forever")) stageName = "forever";
            else if (nameLower.Contains("lockup")) stageName = "lockup";

            // A name without any of the seven keywords gets no stage.
            if (stageName == null) return null;
            // Returns the first stage whose name contains the keyword, ignoring case, so list
            // order decides between several matches; stages with a null Name are skipped.
            return config.Stages.FirstOrDefault(s => s.Name != null && s.Name.Contains(stageName, StringComparison.OrdinalIgnoreCase));
        }

        // --- Playback Callbacks ---
        private async Task PlayAsync()
        {
            // Resumes the script's playback of whatever bitmap was loaded last; it does not reload
            // the rows.
            _isPlaying = true;
            await JS.InvokeVoidAsync("grafxPreviewer.play");
        }

        /// <summary>
        /// Only pauses the script; the frame counter keeps its value, so the step buttons continue
        /// from the current frame.
        /// </summary>
        private async Task StopAsync()
        {
            _isPlaying = false;
            await JS.InvokeVoidAsync("grafxPreviewer.stop");
        }

        /// <summary>
        /// Steps forward one frame and wraps around. With 10 frames, frame 9 goes to 0. The zero
        /// guard prevents a modulo by zero when no bitmap is loaded.
        /// </summary>
        private async Task NextFrameAsync()
        {
            if (_totalFrames == 0) return;
            _currentFrame = (_currentFrame + 1) % _totalFrames;
            await JS.InvokeVoidAsync("grafxPreviewer.seekFrame", _currentFrame);
        }

        private async Task PrevFrameAsync()
        {
            if (_totalFrames == 0) return;
            // Steps back and wraps. With 10 frames, frame 0 goes to 9, and every other frame goes
            // down by one.
            _currentFrame = _currentFrame <= 0 ? _totalFrames - 1 : _currentFrame - 1;
            await JS.InvokeVoidAsync("grafxPreviewer.seekFrame", _currentFrame);
        }

        /// <summary>
        /// Called by the script through the reference passed to init, reporting the frame it is
        /// showing so the "Frame x / y" text follows playback.
        /// </summary>
        [JSInvokable]
        public void OnFrameChanged(int frameIndex)
        {
            // The index is stored as received, without checking it against _totalFrames.
            _currentFrame = frameIndex;
            // Goes through InvokeAsync because this call arrives from JS interop, outside a Blazor
            // event handler, so nothing else would re-render the component.
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Hides the panel through the shared layout state. Playback and the script are left
        /// untouched until the component is disposed.
        /// </summary>
        private void ClosePanel()
        {
            LayoutState.SetGraFxPreviewerVisible(false);
        }

        /// <summary>
        /// Detaches both state events first, so no handler runs on a disposed component.
        /// </summary>
        public void Dispose()
        {
            GraFxState.Changed -= OnGraFxStateChanged;
            EditorState.Changed -= OnEditorStateChanged;
            if (_jsInitialized)
            {
                // Started but not awaited, because Dispose is synchronous; the script is asked to
                // clean up only if init succeeded.
                _ = JS.InvokeVoidAsync("grafxPreviewer.dispose");
            }
            // Releasing the reference ends the script's ability to call OnFrameChanged on this
            // instance.
            _dotNetRef?.Dispose();
            _dotNetRef = null;
        }
    }
}
