/*
 * Renders the root page as a shell element whose CSS size variables and visibility data attributes
 * come from the injected layout state. Optional left, right and bottom panels each get a resizer
 * element, and the center shows one view picked from layout flags and then the editor selection.
 * After a render, while not yet attached, the page hands a .NET object reference to a script
 * function together with the shell selector, which lets script code call the JSInvokable methods
 * to store new panel sizes or set a native cursor. Change events from both state services trigger
 * a re-render, and Dispose undoes the subscriptions and releases the reference.
 */
using System;
using System.Threading.Tasks;
using ZalmeVan.MauiConfigurator.Components.Editors;
using ZalmeVan.MauiConfigurator.Components.Shell;
using ZalmeVan.MauiConfigurator.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace ZalmeVan.MauiConfigurator.Components.Pages
{
    [Route("/")]
    public class Home : ComponentBase, IDisposable
    {
        [Inject]
        private IJSRuntime JS
        { get; set; } = default!;

        /// <summary>
        /// Assigned by the reference capture on the shell div each time it renders.
        /// </summary>
        private ElementReference _host;
        /// <summary>
        /// Created lazily on the first attach and reused on later attempts; Dispose releases it and
        /// clears it.
        /// </summary>
        private DotNetObjectReference<Home>? _dotnetRef;
        /// <summary>
        /// Keeps the script attach to one successful call per component instance.
        /// </summary>
        private bool _splitterAttached;

        [Inject]
        private BratetoConfigEditorStateService EditorState { get; set; } = default!;

        [Inject]
        private PanelLayoutState LayoutState { get; set; } = default!;

        /// <summary>
        /// With widths 280 and 320 and a bottom height of 200, this yields "--brateto-left-width:
        /// 280px;--brateto-right-width: 320px;--brateto-bottom-height: 200px;".
        /// </summary>
        private string ShellStyle =>
            $"--brateto-left-width: {LayoutState.LeftWidthPx}px;" +
            $"--brateto-right-width: {LayoutState.RightWidthPx}px;" +
            $"--brateto-bottom-height: {LayoutState.BottomHeightPx}px;";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "brateto-shell");
            builder.AddAttribute(2, "style", ShellStyle);
            builder.AddAttribute(3, "data-brateto-left", VisibilityFlag(LayoutState.LeftVisible));
            builder.AddAttribute(4, "data-brateto-right", VisibilityFlag(LayoutState.RightVisible));
            builder.AddAttribute(5, "data-brateto-bottom", VisibilityFlag(LayoutState.BottomVisible));
            // Placed after every attribute and before any child content of the shell div.
            builder.AddElementReferenceCapture(6, element => _host = element);

            // A hidden panel emits no frames at all, so its component leaves the render tree
            // rather than being hidden by CSS.
            if (LayoutState.LeftVisible)
            {
                AddPanel<LeftTabsPanel>(builder, 7, "brateto-shell-left");
                AddSplitter(builder, 8, "brateto-splitter-v", "left", "Resize left panel");
            }

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "brateto-shell-center");

            // The first true flag wins, so the editor selection only matters when none of the
            // three tool views is shown. Each branch uses its own sequence number, so switching
            // views replaces the component instead of reusing it.
            if (LayoutState.BladeStyleLibraryVisible)
            {
                AddComponent<BladeStyleLibrary>(builder, 11);
            }
            else if (LayoutState.GraFxPreviewerVisible)
            {
                AddComponent<GraFxPreviewer>(builder, 12);
            }
            else if (LayoutState.MusicPlayerVisible)
            {
                AddComponent<MusicPlayer>(builder, 13);
            }
            else if (EditorState.SelectionType == BratetoConfigEditorSelectionType.ColorProfile)
            {
                AddComponent<ColorProfileEditor>(builder, 14);
            }
            else
            {
                AddComponent<ConfigEditor>(builder, 15);
            }

            // The bottom splitter and log panel sit inside the center column, so the bottom height
            // spans only the center and not the side panels.
            if (LayoutState.BottomVisible)
            {
                AddSplitter(builder, 16, "brateto-splitter-h", "bottom", "Resize bottom panel");
                AddPanel<SerialLogPanel>(builder, 17, "brateto-shell-bottom");
            }

            builder.CloseElement();

            if (LayoutState.RightVisible)
            {
                AddSplitter(builder, 18, "brateto-splitter-v", "right", "Resize right panel");
                AddPanel<RemoteControlPanel>(builder, 19, "brateto-shell-right");
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Produces the "1" or "0" strings stored in the data attributes.
        /// </summary>
        private static string VisibilityFlag(bool visible)
        {
            return visible ? "1" : "0";
        }

        private static void AddComponent<TComponent>(RenderTreeBuilder builder, int sequence)
            where TComponent : IComponent
        {
            builder.OpenComponent<TComponent>(sequence);
            builder.CloseComponent();
        }

        /// <summary>
        /// The region restarts sequence numbering at 0, so this helper can run at several outer
        /// sequence numbers without its inner frames colliding.
        /// </summary>
        private static void AddPanel<TPanel>(RenderTreeBuilder builder, int sequence, string cssClass)
            where TPanel : IComponent
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", cssClass);
            builder.OpenComponent<TPanel>(2);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Emits an empty div that holds only classes, a tooltip and the side name in
        /// data-brateto-splitter, which identifies which panel it resizes.
        /// </summary>
        private static void AddSplitter(RenderTreeBuilder builder, int sequence, string orientationClass, string side, string title)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "brateto-splitter " + orientationClass);
            builder.AddAttribute(2, "data-brateto-splitter", side);
            builder.AddAttribute(3, "title", title);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Paired with the unsubscriptions in Dispose.
        /// </summary>
        protected override void OnInitialized()
        {
            LayoutState.Changed += OnLayoutChanged;
            EditorState.Changed += OnEditorStateChanged;
        }

        /// <summary>
        /// If the script call throws, the flag stays false, so the attach is tried again after the
        /// next render using the same reference.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (!_splitterAttached)
            {
                _dotnetRef ??= DotNetObjectReference.Create(this);
                await JS.InvokeVoidAsync("bratetoSplitter.attach", _dotnetRef, ".brateto-shell");
                _splitterAttached = true;
            }
        }

        /// <summary>
        /// InvokeAsync runs StateHasChanged on the renderer's dispatcher, so the event can be
        /// raised from any thread.
        /// </summary>
        private void OnLayoutChanged(object? sender, EventArgs e)
        {
            InvokeAsync(StateHasChanged);
        }

        private void OnEditorStateChanged(object? sender, EventArgs e)
        {
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Only stores the width; the page redraws only if layout state then raises Changed.
        /// </summary>
        [JSInvokable]
        public void SetLeftWidth(double px)
        {
            LayoutState.SetLeftWidth(px);
        }

        [JSInvokable]
        public void SetRightWidth(double px)
        {
            LayoutState.SetRightWidth(px);
        }

        [JSInvokable]
        public void SetBottomHeight(double px)
        {
            LayoutState.SetBottomHeight(px);
        }

        /// <summary>
        /// Passes the cursor name through to WindowService unchanged.
        /// </summary>
        [JSInvokable]
        public void SetNativeCursor(string cursor)
        {
            WindowService.SetNativeCursor(cursor);
        }

        /// <summary>
        /// Disposing the reference stops further script calls from reaching this instance.
        /// </summary>
        public void Dispose()
        {
            LayoutState.Changed -= OnLayoutChanged;
            EditorState.Changed -= OnEditorStateChanged;
            _dotnetRef?.Dispose();
            _dotnetRef = null;
        }
    }
}
