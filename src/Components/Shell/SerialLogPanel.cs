/*
 * Shows the serial communication log as a dock panel with copy and clear buttons, two option
 * checkboxes and a virtualized list of entries. The entries are a snapshot array read from
 * SerialLogService. The component subscribes to the service's LogChanged event in OnInitialized
 * and, on every change, takes a fresh snapshot, re-renders on the renderer's dispatcher and
 * scrolls the log to the bottom. The checkbox values live in the service rather than in the
 * component. Dispose detaches the event handler and cancels any pending copy-feedback delay, so it
 * must run when the panel goes away.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ZalmeVan.MauiConfigurator.Components.Shared;
using ZalmeVan.MauiConfigurator.Services;
using MudBlazor;

namespace ZalmeVan.MauiConfigurator.Components.Shell;

/// <summary>Serial communication log panel.</summary>
public class SerialLogPanel : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private SerialLogService LogService { get; set; } = null!;
    [Inject] private PanelLayoutState LayoutState { get; set; } = null!;

    /// <summary>
    /// Passes straight through to the service, so the setting is kept there and not in this
    /// component.
    /// </summary>
    private bool LoggingEnabled
    {
        get => LogService.LoggingEnabled;
        set => LogService.LoggingEnabled = value;
    }

    private bool ShowOnlySent
    {
        get => LogService.ShowOnlySent;
        set => LogService.ShowOnlySent = value;
    }

    /// <summary>
    /// An immutable snapshot replaced as a whole on each refresh, so a render never sees a list
    /// that changes while it is being enumerated.
    /// </summary>
    private System.Collections.Immutable.ImmutableArray<SerialLogEntry> _entries = System.Collections.Immutable.ImmutableArray<SerialLogEntry>.Empty;
    private ElementReference _logContainer;
    /// <summary>
    /// True while the "Copied!" feedback is showing; it switches the copy button's icon, colour,
    /// label and disabled state.
    /// </summary>
    private bool _copied;
    /// <summary>
    /// Lets a new copy or Dispose cut short the current 1.5-second feedback delay.
    /// </summary>
    private CancellationTokenSource? _copiedCts;

    /// <summary>
    /// SVG path markup passed to MudButton as StartIcon; CheckIcon replaces CopyIcon while the
    /// feedback shows.
    /// </summary>
    private const string CheckIcon = @"<path d=""M0 0h24v24H0z"" fill=""none""/><path d=""M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z""/>";
    private const string CopyIcon = @"<path d=""M0 0h24v24H0z"" fill=""none""/><path d=""M16 1H4c-1.1 0-2 .9-2 2v14h2V3h12V1zm3 4H8c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h11c1.1 0 2-.9 2-2V7c0-1.1-.9-2-2-2zm0 16H8V7h11v14z""/>";
    private const string ClearIcon = @"<path d=""M0 0h24v24H0z"" fill=""none""/><path d=""M15 16h4v2h-4zm0-8h7v2h-7zm0 4h6v2h-6zM3 18c0 1.1.9 2 2 2h6c1.1 0 2-.9 2-2V8H3v10zM14 5h-3l-1-1H6L5 5H2v2h12z""/>";

    /// <summary>
    /// Subscribes before taking the first snapshot, so a change that arrives between the two steps
    /// still triggers a refresh.
    /// </summary>
    protected override void OnInitialized()
    {
        LogService.LogChanged += OnLogChanged;
        RefreshEntries();
    }

    /// <summary>
    /// Runs after every render, not only the first, so the view stays pinned to the newest entry.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await ScrollToBottomAsync();
    }

    /// <summary>
    /// Takes the new snapshot first, then moves the re-render and the scroll onto the component's
    /// dispatcher through InvokeAsync, because the event may be raised from another thread.
    /// </summary>
    private async void OnLogChanged(object? sender, EventArgs e)
    {
        RefreshEntries();
        await InvokeAsync(async () =>
        {
            StateHasChanged();
            await ScrollToBottomAsync();
        });
    }

    private void RefreshEntries()
    {
        // Asks the service for recent entries with a limit of 1000, which bounds how many rows the
        // virtualized list and the clipboard text hold.
        _entries = LogService.GetRecentEntries(1000);
    }

    private async Task ScrollToBottomAsync()
    {
        try
        {
            // Finds the log element by its class and scrolls it to its full scroll height. If no
            // such element exists, the optional chaining makes the call do nothing.
            await JS.InvokeVoidAsync("eval", @"document.querySelector('.brateto-log')?.scrollTo(0, document.querySelector('.brateto-log')?.scrollHeight || 0)");
        }
        catch { /* ignore */ }
    }

    private void ClearLog()
    {
        LogService.Clear();
        // Takes a new snapshot right away rather than waiting for a LogChanged event, so the list
        // empties immediately.
        RefreshEntries();
    }

    private async Task CopyLogToClipboard()
    {
        try
        {
            // Writes a placeholder message when there is nothing to copy, so the clipboard is
            // still overwritten and the feedback still shows.
            if (_entries.Length == 0)
            {
                await JS.InvokeVoidAsync("navigator.clipboard.writeText", "No log entries.");
            }
            else
            {
                var lines = _entries.Select(entry =>
                {
                    var time = entry.Timestamp.ToString("HH:mm:ss");
                    var dir = entry.DirectionLabel;
                    // Uses a 24-hour time, and the label is left-aligned in four characters: a
                    // two-character label gets two padding spaces plus the separator space, so
                    // messages line up for labels of up to four characters.
                    return $"[{time}] {dir,-4} {entry.Message}";
                });

                var text = string.Join(Environment.NewLine, lines);
                await JS.InvokeVoidAsync("navigator.clipboard.writeText", text);
            }

            // Show "Copied!" feedback for 1.5s
            _copiedCts?.Cancel();
            // Any earlier delay is cancelled before the new token source replaces it.
            _copiedCts = new CancellationTokenSource();
            _copied = true;
            StateHasChanged();

            try
            {
                // Cancellation from a later copy or from Dispose ends the wait early; it is caught
                // so that the flag is still reset below.
                await Task.Delay(1500, _copiedCts.Token);
            }
            catch (TaskCanceledException) { /* ignore */ }

            _copied = false;
            StateHasChanged();
        }
        catch { /* clipboard API may not be available */ }
    }

    private void Hide()
    {
        // Hiding goes through the shared layout state instead of a local flag, so the layout owns
        // the panel's visibility.
        LayoutState.SetBottomVisible(false);
    }

    /// <summary>
    /// Any direction not listed gets no extra class and keeps only the base style.
    /// </summary>
    private static string GetDirectionClass(SerialDirection direction) => direction switch
    {
        SerialDirection.Transmit => "brateto-log-dir-tx",
        SerialDirection.Receive => "brateto-log-dir-rx",
        SerialDirection.Info => "brateto-log-dir-info",
        _ => "",
    };

    public void Dispose()
    {
        _copiedCts?.Cancel();
        _copiedCts?.Dispose();
        // Unsubscribing stops the service from calling back into a component that is no longer
        // rendered.
        LogService.LogChanged -= OnLogChanged;
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<MudPaper>(0);
        __builder.AddComponentParameter(1, "Class", "brateto-panel brateto-panel-log");
        __builder.AddComponentParameter(2, "Square", true);
        __builder.AddComponentParameter(3, "Elevation", 0);
        __builder.AddAttribute(4, "ChildContent", (RenderFragment)(panel =>
        {
            panel.OpenComponent<DockPanelHeader>(5);
            panel.AddComponentParameter(6, "Title", "SERIAL COMMUNICATION LOG");
            panel.AddComponentParameter(7, "HeaderClass", "brateto-panel-header-compact");
            panel.AddComponentParameter(8, "OnHide", EventCallback.Factory.Create(this, Hide));
            panel.AddAttribute(9, "ChildContent", (RenderFragment)(header =>
            {
                header.OpenComponent<MudButton>(10);
                header.AddComponentParameter(11, "Variant", Variant.Outlined);
                header.AddComponentParameter(12, "Color", _copied ? Color.Success : Color.Primary);
                header.AddComponentParameter(13, "Dense", "true");
                header.AddComponentParameter(14, "StartIcon", _copied ? CheckIcon : CopyIcon);
                header.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyLogToClipboard));
                header.AddComponentParameter(16, "Class", "mr-2 brateto-copy-btn " + (_copied ? "brateto-copied" : ""));
                // Disabling the button during feedback prevents overlapping copies for the 1.5
                // seconds it lasts.
                header.AddComponentParameter(17, "Disabled", _copied);
                header.AddAttribute(18, "ChildContent", (RenderFragment)(label =>
                {
                    label.AddContent(19, _copied ? "Copied!" : "Copy log");
                }));
                header.CloseComponent();

                header.OpenComponent<MudButton>(21);
                header.AddComponentParameter(22, "Variant", Variant.Outlined);
                header.AddComponentParameter(23, "Color", Color.Primary);
                header.AddComponentParameter(24, "Dense", "true");
                header.AddComponentParameter(25, "StartIcon", ClearIcon);
                header.AddComponentParameter(26, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearLog));
                header.AddAttribute(27, "ChildContent", (RenderFragment)(label =>
                {
                    label.AddMarkupContent(28, "Clear log");
                }));
                header.CloseComponent();
            }));
            panel.CloseComponent();

            panel.OpenElement(30, "div");
            panel.AddAttribute(31, "class", "brateto-panel-body brateto-panel-body-compact");

            panel.OpenElement(32, "div");
            panel.AddAttribute(33, "class", "d-flex gap-6 align-center");

            panel.OpenComponent<BratetoCheckBox>(34);
            panel.AddComponentParameter(35, "Label", "Enable logging of serial communication");
            panel.AddComponentParameter(36, "Value", LoggingEnabled);
            // Writes through the property to the service; the list itself only refreshes when the
            // service raises LogChanged.
            panel.AddComponentParameter(37, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => LoggingEnabled = v));
            panel.CloseComponent();

            panel.OpenComponent<BratetoCheckBox>(39);
            panel.AddComponentParameter(40, "Label", "Show only sent commands");
            panel.AddComponentParameter(41, "Value", ShowOnlySent);
            panel.AddComponentParameter(42, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => ShowOnlySent = v));
            panel.CloseComponent();

            panel.OpenComponent<MudText>(44);
            panel.AddComponentParameter(45, "Typo", Typo.caption);
            panel.AddComponentParameter(46, "Class", "ml-auto");
            panel.AddAttribute(47, "ChildContent", (RenderFragment)(text =>
            {
                // Counts the current snapshot, so it never exceeds the limit passed in
                // RefreshEntries.
                text.AddContent(48, _entries.Length);
                text.AddContent(49, " entries");
            }));
            panel.CloseComponent();

            panel.CloseElement();

            panel.OpenElement(51, "div");
            panel.AddAttribute(52, "class", "brateto-log mt-2");
            panel.AddAttribute(53, "role", "log");
            panel.AddAttribute(54, "aria-label", "serial log");
            panel.AddElementReferenceCapture(55, element => _logContainer = element);
            // With no entries, fixed markup shaped like a log line is shown in place of the
            // virtualized list.
            if (_entries.Length == 0)
            {
                panel.AddMarkupContent(56, "<div class=\"brateto-log-line\"><span class=\"brateto-log-dir\">INFO</span>\r\n                    <span class=\"brateto-log-message\">No log entries yet. Connect to BRATETO to see serial communication.</span></div>");
            }
            else
            {
                panel.OpenComponent<MudVirtualize<SerialLogEntry>>(57);
                // ImmutableArray implements ICollection<T>, so the cast boxes it to satisfy the
                // Items parameter without copying the elements.
                panel.AddComponentParameter(58, "Items", (ICollection<SerialLogEntry>)_entries);
                // Renders 20 extra rows beyond the visible area, so scrolling does not show blank
                // gaps while new rows are built.
                panel.AddComponentParameter(59, "OverscanCount", 20);
                panel.AddComponentParameter(60, "ChildContent", (RenderFragment<SerialLogEntry>)(entry => line =>
                {
                    line.OpenElement(61, "div");
                    line.AddAttribute(62, "class", "brateto-log-line");

                    line.OpenElement(63, "span");
                    line.AddAttribute(64, "class", "brateto-log-ts");
                    line.AddContent(65, "[");
                    line.AddContent(66, entry.Timestamp.ToString("HH:mm:ss"));
                    line.AddContent(67, "]");
                    line.CloseElement();

                    line.OpenElement(69, "span");
                    // The base class always applies, and the direction class from
                    // GetDirectionClass is appended to colour each line by direction.
                    line.AddAttribute(70, "class", "brateto-log-dir " + GetDirectionClass(entry.Direction));
                    line.AddContent(71, entry.DirectionLabel);
                    line.CloseElement();

                    line.OpenElement(73, "span");
                    line.AddAttribute(74, "class", "brateto-log-message");
                    line.AddContent(75, entry.Message);
                    line.CloseElement();

                    line.CloseElement();
                }));
                panel.CloseComponent();
            }
            panel.CloseElement();

            panel.CloseElement();
        }));
        __builder.CloseComponent();
    }
}
