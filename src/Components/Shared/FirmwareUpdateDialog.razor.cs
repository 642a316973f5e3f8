/*
 * Runs a firmware update dialog: it loads the available versions from the firmware service, lets
 * the user pick one, then drives the service's update and shows each reported phase as a timeline.
 * The render tree is built by hand. BuildRenderTree hands three fragments to MudDialog, and the
 * content fragment switches between a loading, a selection and a progress view based on _loading
 * and _updating. StartUpdate resets all step state and passes a Progress callback to
 * RunUpdateAsync. Each report is routed through InvokeAsync, mapped to a timeline index and a
 * completion flag, and followed by a rerender. The connection event is subscribed in
 * OnInitializedAsync and removed in Dispose, which also cancels any running update.
 */
using ZalmeVan.MauiConfigurator.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace ZalmeVan.MauiConfigurator.Components.Shared;

/// <summary>
/// Dialog for performing a firmware update on the BRATETO configurator.
/// Shows a vertical ordered-list of the update phases. Each entry displays
/// a progress spinner (active), a checkmark (completed), or an error icon.
/// When the active step is “Downloading firmware” a linear progress bar
/// appears below the step list showing download percentage.
/// </summary>
public class FirmwareUpdateDialog : ComponentBase, IDisposable
{
    /// <summary>
    /// Fixed list of firmware update phases shown in the UI.
    /// </summary>
    private static readonly string[] _activeSteps =
    {
        "Entering mass storage mode",        // 0
        "Downloading firmware",              // 1
        "Extracting firmware archive",       // 2
        "Placing firmware on SD card",       // 3
        "Waiting for saber reset",           // 4
        "Activating bootloader",             // 5
        "Waiting for reboot",                // 6
        "Verifying firmware version",        // 7
        "Update complete"                    // 8
    };

    /// <summary>
    /// Overview of the update shown before it is started.
    /// </summary>
    private static readonly string[] _previewSteps =
    {
        "Enter mass storage mode to access the SD card",
        "Download and extract the firmware archive",
        "Place the firmware file on the saber SD card",
        "Activate bootloader and install firmware",
        "Reconnect and verify the update"
    };

    // ──────────────────── Icons ──────────────────────────────
    private const string UpdateIcon = "<path d=\"M0 .5h24v24H0z\" fill=\"none\"/><path d=\"M12 16.5l4-4h-3v-9h-2v9H8l4 4zm9-13h-6v1.99h6v14.03H3V5.49h6V3.5H3c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h18c1.1 0 2-.9 2-2v-14c0-1.1-.9-2-2-2z\"/>";
    /// <summary>
    /// Each icon constant is raw SVG markup passed to a MudBlazor Icon or StartIcon parameter in
    /// place of a named icon.
    /// </summary>
    private const string ArrowIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 4l-1.41 1.41L16.17 11H4v2h12.17l-5.58 5.59L12 20l8-8z\"/>";
    private const string CheckIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z\"/>";
    private const string ErrorIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z\"/>";
    private const string PowerIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M13 3h-2v10h2V3zm4.83 2.17l-1.42 1.42C17.99 7.86 19 9.81 19 12c0 3.87-3.13 7-7 7s-7-3.13-7-7c0-2.19 1.01-4.14 2.58-5.42L6.17 5.17C4.23 6.82 3 9.26 3 12c0 4.97 4.03 9 9 9s9-4.03 9-9c0-2.74-1.23-5.18-3.17-6.83z\"/>";

    /// <summary>
    /// Supplied by the surrounding dialog service; Cancel uses it to close the dialog with a
    /// cancelled result.
    /// </summary>
    [CascadingParameter]
    private IMudDialogInstance MudDialog { get; set; } = null!;

    [Inject]
    private ISnackbar Snackbar { get; set; } = null!;

    /// <summary>
    /// Provides Status for IsConnected, FirmwareVersion for the FROM box, and the ConnectionChanged
    /// event that triggers rerenders.
    /// </summary>
    [Inject]
    private IBratetoConnectionState ConnectionState { get; set; } = null!;

    [Inject]
    private BratetoFirmwareService FirmwareService { get; set; } = null!;

    // ──────────────────── Core state ─────────────────────────
    private List<FirmwareVersionInfo> _versions = new();
    /// <summary>
    /// Null when the service returns no versions; while null the start button is disabled and the
    /// FROM/TO and preview sections are not rendered.
    /// </summary>
    private FirmwareVersionInfo? _selectedVersion;
    /// <summary>
    /// Starts true so that a render before GetVersionsAsync finishes shows the spinner instead of
    /// an empty select.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Set to true by StartUpdate and never reset, so once an update starts the dialog stays on the
    /// progress view, even after a failure or cancellation.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Set on success and on failure alike; it enables the Close button, and _updateFailed decides
    /// whether the result alert is an error or a success.
    /// </summary>
    private bool _updateComplete;
    private bool _updateFailed;
    private string _errorMessage = string.Empty;
    /// <summary>
    /// Taken from the message of the Complete progress report; when null the result alert falls
    /// back to a fixed success text.
    /// </summary>
    private string? _completionMessage;

    // ──────────────────── Step tracking ──────────────────────
    private int _currentStepIndex;
    /// <summary>
    /// Whether the step at _currentStepIndex has finished, taken from IsStepDone for the latest
    /// report; GetStepState then shows that step as done instead of active.
    /// </summary>
    private bool _currentStepComplete;

    /// <summary>Download percentage (0–100). Shown only for active step 1.</summary>
    private int? _downloadPercent;

    /// <summary>Per-step progress messages reported by the update.</summary>
    private List<string>[] _stepSubStages = CreateStepSubStages();
    /// <summary>
    /// Builds one empty list per entry of _activeSteps, so every index StepFromProgress can return
    /// (0 to 8) has a list. StartUpdate calls it again to discard messages from an earlier run.
    /// </summary>
    private static List<string>[] CreateStepSubStages() =>
        Enumerable.Range(0, _activeSteps.Length)
                  .Select(_ => new List<string>())
                  .ToArray();

    // ──────────────────── Connection ─────────────────────────
    private bool IsConnected =>
        ConnectionState.Status == BratetoConnectionStatus.Connected;

    /// <summary>
    /// Created anew by each StartUpdate; Cancel and Dispose signal it, and it stays null until an
    /// update is started.
    /// </summary>
    private CancellationTokenSource? _cts;

    // ──────────────────── Lifecycle ──────────────────────────

    protected override async Task OnInitializedAsync()
    {
        // Subscribed before the await so connection changes during version loading already
        // rerender; Dispose removes the handler.
        ConnectionState.ConnectionChanged += OnConnectionChanged;

        _loading = true;
        _versions = await FirmwareService.GetVersionsAsync();
        // Prefers the version flagged CurrentVersion, otherwise the first one; with an empty list
        // both lookups give null.
        _selectedVersion = _versions.FirstOrDefault(v => v.CurrentVersion) ?? _versions.FirstOrDefault();
        _loading = false;
    }

    // ──────────────────── Rendering ──────────────────────────

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The three fragments are method groups, so each render runs them again against the
        // current field values rather than a snapshot.
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "Class", "brateto-fw-dialog");
        builder.AddAttribute(2, "TitleContent", new RenderFragment(RenderTitle));
        builder.AddAttribute(3, "DialogContent", new RenderFragment(RenderContent));
        builder.AddAttribute(4, "DialogActions", new RenderFragment(RenderActions));
        builder.CloseComponent();
    }

    private void RenderTitle(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex align-center gap-2");
        builder.OpenComponent<MudIcon>(2);
        builder.AddComponentParameter(3, "Icon", UpdateIcon);
        builder.AddComponentParameter(4, "Size", Size.Small);
        builder.CloseComponent();
        AddText(builder, 5, Typo.h6, null, b => b.AddContent(0, "Firmware Update"));
        builder.CloseElement();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        // Each view is wrapped in a region with its own outer sequence number (0, 1 or 2). The
        // views can then reuse low inner sequence numbers without the diff matching elements
        // across views.
        if (_loading)
        {
            builder.OpenRegion(0);
            RenderLoading(builder);
            builder.CloseRegion();
            return;
        }

        if (!_updating)
        {
            builder.OpenRegion(1);
            RenderSelection(builder);
            builder.CloseRegion();
        }
        else
        {
            builder.OpenRegion(2);
            RenderProgress(builder);
            builder.CloseRegion();
        }
    }

    private void RenderLoading(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex align-center justify-center py-8");
        builder.OpenComponent<MudProgressCircular>(2);
        builder.AddComponentParameter(3, "Indeterminate", true);
        builder.AddComponentParameter(4, "Color", Color.Warning);
        builder.AddComponentParameter(5, "Size", Size.Medium);
        builder.CloseComponent();
        AddText(builder, 6, Typo.body2, "ml-3 brateto-muted", b => b.AddContent(0, "Loading firmware versions…"));
        builder.CloseElement();
    }

    private void RenderSelection(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "brateto-fw-intro");
        builder.OpenComponent<MudAlert>(2);
        builder.AddComponentParameter(3, "Severity", Severity.Warning);
        builder.AddComponentParameter(4, "Variant", Variant.Outlined);
        builder.AddComponentParameter(5, "Dense", true);
        builder.AddComponentParameter(6, "Class", "brateto-fw-alert");
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(b =>
            b.AddContent(0, "Always back up your SD card before updating firmware.")));
        builder.CloseComponent();
        AddText(builder, 8, Typo.body2, "brateto-fw-desc mt-3", b => b.AddContent(0,
            "Select a firmware version below. The app will handle the entire update process automatically — " +
            "downloading, extracting, placing the file on the SD card, and running the necessary commands."));
        builder.CloseElement();

        AddText(builder, 9, Typo.overline, "brateto-fw-section-title mt-4", b => b.AddContent(0, "SELECT FIRMWARE VERSION"));

        builder.OpenComponent<MudSelect<FirmwareVersionInfo>>(10);
        builder.AddComponentParameter(11, "Label", "Firmware Version");
        builder.AddComponentParameter(12, "Variant", Variant.Outlined);
        builder.AddComponentParameter(13, "AnchorOrigin", Origin.BottomCenter);
        builder.AddComponentParameter(14, "Class", "brateto-fw-select");
        builder.AddComponentParameter(15, "Value", _selectedVersion);
        // Because the callback is created with this component as its receiver, the component
        // rerenders after the value changes, which refreshes the TO box with the new version name.
        builder.AddComponentParameter(16, "ValueChanged",
            EventCallback.Factory.Create<FirmwareVersionInfo>(this, (FirmwareVersionInfo value) => { _selectedVersion = value; }));
        builder.AddAttribute(17, "ChildContent", (RenderFragment)RenderVersionItems);
        builder.CloseComponent();

        if (_selectedVersion is null)
            return;

        // Copied into a local so the TO text lambda captures the version chosen for this render.
        var selected = _selectedVersion;

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "brateto-fw-version-transition mt-4");
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "d-flex align-center gap-3");

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "brateto-fw-version-box");
        AddText(builder, 24, Typo.overline, "brateto-muted", b => b.AddContent(0, "FROM"));
        // Shows the version reported by the connected device, or "Unknown" when none has been
        // reported.
        AddText(builder, 25, Typo.subtitle1, null, b => b.AddContent(0, ConnectionState.FirmwareVersion ?? "Unknown"));
        builder.CloseElement();

        builder.OpenComponent<MudIcon>(26);
        builder.AddComponentParameter(27, "Icon", ArrowIcon);
        builder.AddComponentParameter(28, "Size", Size.Medium);
        builder.AddComponentParameter(29, "Class", "brateto-fw-arrow");
        builder.CloseComponent();

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "brateto-fw-version-box");
        AddText(builder, 32, Typo.overline, "brateto-muted", b => b.AddContent(0, "TO"));
        AddText(builder, 33, Typo.subtitle1, null, b => b.AddContent(0, selected.VersionName), Color.Warning);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "brateto-fw-steps-preview mt-3");
        AddText(builder, 36, Typo.overline, "brateto-fw-section-title", b => b.AddContent(0, "WHAT WILL HAPPEN"));
        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "brateto-fw-timeline");
        // Every preview item reuses sequence numbers 39 to 42; items are matched by position
        // because no keys are set, which fits this fixed array.
        foreach (var text in _previewSteps)
        {
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "brateto-fw-timeline-item");
            builder.AddMarkupContent(41, "<div class=\"brateto-fw-timeline-dot\"></div>");
            AddText(builder, 42, Typo.body2, "brateto-fw-timeline-text", b => b.AddContent(0, text));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderVersionItems(RenderTreeBuilder builder)
    {
        foreach (var v in _versions)
        {
            builder.OpenComponent<MudSelectItem<FirmwareVersionInfo>>(0);
            builder.AddComponentParameter(1, "Value", v);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenElement(0, "div");
                b.AddAttribute(1, "class", "d-flex align-center gap-2");
                b.OpenElement(2, "span");
                b.AddContent(3, v.VersionName);
                b.CloseElement();
                // The two optional chips use distinct sequence numbers 4 and 5, so either one can
                // be absent without the other being mistaken for it during diffing.
                if (v.CurrentVersion)
                {
                    AddChip(b, 4, Color.Success, "Latest");
                }
                if (!string.IsNullOrEmpty(v.ReleaseType))
                {
                    AddChip(b, 5, Color.Default, v.ReleaseType);
                }
                b.CloseElement();
            }));
            builder.CloseComponent();
        }
    }

    private void RenderProgress(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "brateto-fw-progress");
        AddText(builder, 2, Typo.overline, "brateto-fw-section-title", b =>
        {
            b.AddContent(0, "UPDATING TO ");
            b.AddContent(1, _selectedVersion?.VersionName ?? "");
        });

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "brateto-fw-timeline brateto-fw-timeline--active mt-2");
        for (var i = 0; i < _activeSteps.Length; i++)
        {
            // The for loop variable is shared across iterations, so the label lambda captures this
            // copy; capturing i directly would read 9 when rendered and index past the end of
            // _activeSteps.
            var index = i;
            // The state string ("done", "active", "error" or "pending") also becomes the suffix of
            // the item and dot CSS classes.
            var state = GetStepState(index);

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "brateto-fw-timeline-item brateto-fw-timeline-item--" + state);
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "brateto-fw-timeline-dot brateto-fw-dot--" + state);
            if (state == "done")
            {
                builder.OpenComponent<MudIcon>(9);
                builder.AddComponentParameter(10, "Icon", CheckIcon);
                builder.AddComponentParameter(11, "Size", Size.Small);
                builder.CloseComponent();
            }
            else if (state == "active")
            {
                builder.OpenComponent<MudProgressCircular>(12);
                builder.AddComponentParameter(13, "Size", Size.Small);
                builder.AddComponentParameter(14, "Indeterminate", true);
                builder.AddComponentParameter(15, "Color", Color.Warning);
                builder.AddComponentParameter(16, "Style", "width:16px;height:16px;");
                builder.CloseComponent();
            }
            else if (state == "error")
            {
                builder.OpenComponent<MudIcon>(17);
                builder.AddComponentParameter(18, "Icon", ErrorIcon);
                builder.AddComponentParameter(19, "Size", Size.Small);
                builder.CloseComponent();
            }
            builder.CloseElement();

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "brateto-fw-timeline-content");
            AddText(builder, 22, Typo.body2, "brateto-fw-timeline-text", b => b.AddContent(0, _activeSteps[index]));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // The bar appears only while step 1 is current and a percentage is known. The progress
        // handler clears the percentage on done reports, so DownloadDone hides the bar.
        if (_downloadPercent.HasValue && _currentStepIndex == 1)
        {
            builder.OpenComponent<MudProgressLinear>(23);
            builder.AddComponentParameter(24, "Value", (double)_downloadPercent.Value);
            builder.AddComponentParameter(25, "Color", Color.Warning);
            builder.AddComponentParameter(26, "Class", "mt-3");
            builder.AddComponentParameter(27, "Rounded", true);
            builder.AddComponentParameter(28, "Size", Size.Medium);
            builder.AddAttribute(29, "ChildContent", (RenderFragment)(b =>
                AddText(b, 0, Typo.caption, "brateto-muted", t =>
                {
                    t.AddContent(0, _downloadPercent);
                    t.AddContent(1, "%");
                })));
            builder.CloseComponent();
        }

        // This prompt shows only while step 4 is current and not finished. A ResetDetected report
        // marks the step done and hides it, and a later report moves the index past 4.
        if (_currentStepIndex == 4 && !_currentStepComplete && !_updateComplete)
        {
            builder.OpenComponent<MudAlert>(30);
            builder.AddComponentParameter(31, "Severity", Severity.Warning);
            builder.AddComponentParameter(32, "Variant", Variant.Filled);
            builder.AddComponentParameter(33, "Dense", false);
            builder.AddComponentParameter(34, "Icon", PowerIcon);
            builder.AddComponentParameter(35, "Class", "brateto-fw-action-alert mt-4");
            builder.AddAttribute(36, "ChildContent", (RenderFragment)(b =>
            {
                AddText(b, 0, Typo.subtitle2, null, t => t.AddContent(0, "Action required"), style: "font-weight:600;");
                AddText(b, 1, Typo.body2, null, t => t.AddMarkupContent(0,
                    "Please <strong>disconnect</strong> and <strong>reconnect</strong> power to the saber now. " +
                    "The update will continue automatically once the saber is detected."));
            }));
            builder.CloseComponent();
        }

        // Covers success, failure and cancellation, since all three set _updateComplete.
        if (_updateComplete)
        {
            builder.OpenComponent<MudAlert>(37);
            builder.AddComponentParameter(38, "Severity", _updateFailed ? Severity.Error : Severity.Success);
            builder.AddComponentParameter(39, "Variant", Variant.Outlined);
            builder.AddComponentParameter(40, "Dense", true);
            builder.AddComponentParameter(41, "Class", "brateto-fw-alert mt-4");
            builder.AddAttribute(42, "ChildContent", (RenderFragment)(b =>
            {
                // The two branches use sequence numbers 0 and 1, so switching from success to
                // failure text replaces the content instead of updating it in place.
                if (_updateFailed)
                {
                    b.AddContent(0, "Update failed: " + _errorMessage);
                    return;
                }
                b.AddContent(1, _completionMessage ?? "Firmware update complete! Your BRATETO is now up to date.");
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        // Before an update there are two buttons. Start is disabled without a selected version or
        // an active connection, and then its label reads "Connect first".
        if (!_updating)
        {
            builder.OpenComponent<MudButton>(0);
            builder.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddComponentParameter(2, "Variant", Variant.Text);
            builder.AddComponentParameter(3, "Size", Size.Small);
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(b => b.AddContent(0, "Cancel")));
            builder.CloseComponent();

            builder.OpenComponent<MudButton>(5);
            builder.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, StartUpdate));
            builder.AddComponentParameter(7, "Variant", Variant.Filled);
            builder.AddComponentParameter(8, "Color", Color.Primary);
            builder.AddComponentParameter(9, "Size", Size.Small);
            builder.AddComponentParameter(10, "Disabled", _selectedVersion is null || !IsConnected);
            builder.AddComponentParameter(11, "StartIcon", UpdateIcon);
            builder.AddAttribute(12, "ChildContent", (RenderFragment)(b =>
                b.AddContent(0, IsConnected ? "Start Update" : "Connect first")));
            builder.CloseComponent();
            return;
        }

        // During an update there is only one button, disabled until _updateComplete. It then reads
        // "Close" and calls Cancel, which signals the already finished token source and closes the
        // dialog.
        builder.OpenComponent<MudButton>(13);
        builder.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddComponentParameter(15, "Variant", Variant.Filled);
        builder.AddComponentParameter(16, "Color", Color.Primary);
        builder.AddComponentParameter(17, "Size", Size.Small);
        builder.AddComponentParameter(18, "Disabled", !_updateComplete);
        builder.AddAttribute(19, "ChildContent", (RenderFragment)(b =>
            b.AddContent(0, _updateComplete ? "Close" : "Updating…")));
        builder.CloseComponent();
    }

    /// <summary>
    /// The region lets the caller's single sequence number stand for the whole MudText, so the
    /// inner numbers 0 to 5 stay fixed even when optional parameters are skipped.
    /// </summary>
    private static void AddText(RenderTreeBuilder builder, int sequence, Typo typo, string? cssClass,
        RenderFragment content, Color? color = null, string? style = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", typo);
        if (cssClass is not null)
            builder.AddComponentParameter(2, "Class", cssClass);
        if (color.HasValue)
            builder.AddComponentParameter(3, "Color", color.Value);
        if (style is not null)
            builder.AddComponentParameter(4, "Style", style);
        builder.AddAttribute(5, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Wrapped in a region for the same reason as AddText, so callers pass a single sequence number
    /// per chip.
    /// </summary>
    private static void AddChip(RenderTreeBuilder builder, int sequence, Color color, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudChip<string>>(0);
        builder.AddComponentParameter(1, "Size", (Size?)Size.Small);
        builder.AddComponentParameter(2, "Color", (Color?)color);
        builder.AddComponentParameter(3, "Variant", (Variant?)Variant.Outlined);
        builder.AddComponentParameter(4, "Class", "brateto-fw-chip");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(b => b.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    // ──────────────────── Helpers ────────────────────────────

    private string GetStepState(int index)
    {
        // Checks run in order, so a failed current step shows the error icon even though it is not
        // complete. For example, with the index at 4 and _updateFailed set, steps 0 to 3 are
        // "done", step 4 is "error" and steps 5 to 8 are "pending".
        if (_updateFailed && index == _currentStepIndex)
            return "error";
        if (index < _currentStepIndex)
            return "done";
        if (index == _currentStepIndex)
        {
            // _updateComplete also counts here, so after a failure any current step other than the
            // failed one, and after success step 8, renders as done.
            if (_currentStepComplete || _updateComplete)
                return "done";
            if (_updating)
                return "active";
        }
        return "pending";
    }

    /// <summary>Maps a <see cref="FirmwareUpdateStep"/> to its UI step index.</summary>
    private int StepFromProgress(FirmwareUpdateStep step) => step switch
    {
        FirmwareUpdateStep.MassStorage       => 0,
        FirmwareUpdateStep.MassStorageDone   => 0,
        FirmwareUpdateStep.Downloading       => 1,
        FirmwareUpdateStep.DownloadDone       => 1,
        FirmwareUpdateStep.Extracting        => 2,
        FirmwareUpdateStep.ExtractDone        => 2,
        FirmwareUpdateStep.PlacingFile       => 3,
        FirmwareUpdateStep.PlaceFileDone     => 3,
        FirmwareUpdateStep.WaitingForReset   => 4,
        FirmwareUpdateStep.ResetDetected     => 4,
        FirmwareUpdateStep.Bootloader        => 5,
        FirmwareUpdateStep.BootloaderDone    => 5,
        FirmwareUpdateStep.WaitingForReboot  => 6,
        FirmwareUpdateStep.Verifying         => 7,
        FirmwareUpdateStep.VerifyDone        => 7,
        FirmwareUpdateStep.Complete          => 8,
        _ => 0
    };

    /// <summary>True when the step variant represents a completed phase.</summary>
    private bool IsStepDone(FirmwareUpdateStep step) => step switch
    {
        FirmwareUpdateStep.MassStorageDone    => true,
        FirmwareUpdateStep.DownloadDone       => true,
        FirmwareUpdateStep.ExtractDone        => true,
        FirmwareUpdateStep.PlaceFileDone      => true,
        FirmwareUpdateStep.ResetDetected      => true,
        FirmwareUpdateStep.BootloaderDone     => true,
        FirmwareUpdateStep.VerifyDone         => true,
        FirmwareUpdateStep.Complete           => true,
        _ => false
    };
    // ──────────────────── Update flow ────────────────────────

    private async Task StartUpdate()
    {
        // Repeats the start button's disabled condition, so a click that arrives after the
        // connection has dropped does nothing.
        if (_selectedVersion is null || !IsConnected) return;

        _updating = true;
        _updateComplete = false;
        _updateFailed = false;
        _errorMessage = string.Empty;
        _completionMessage = null;
        _currentStepIndex = 0;
        _currentStepComplete = false;
        _downloadPercent = null;
        // Fresh lists so messages from an earlier run do not carry over.
        _stepSubStages = CreateStepSubStages();

        _cts = new CancellationTokenSource();

        // Renders the progress view right away, before the first await hands control to the
        // service.
        StateHasChanged();

        // Progress<T> posts the handler to the context captured at construction instead of calling
        // it inline. The handler therefore goes through InvokeAsync to change fields and rerender
        // on the component's dispatcher.
        var progress = new Progress<FirmwareUpdateProgress>(p =>
        {
            _ = InvokeAsync(() =>
            {
                var idx = StepFromProgress(p.Step);
                var done = IsStepDone(p.Step);

                _currentStepIndex = idx;
                _currentStepComplete = done;
                // A done report or a missing percentage clears the value. For example, Downloading
                // with 40 shows 40%, and a following DownloadDone clears it.
                _downloadPercent = done || p.DownloadPercent is null ? null : p.DownloadPercent;
                // Receives the raw percentage even on done reports; it only decides how the step-1
                // messages are merged.
                UpdateStepSubStages(idx, p.Message, p.DownloadPercent);

                if (p.Step == FirmwareUpdateStep.Complete)
                {
                    _updateComplete = true;
                    _completionMessage = p.Message;
                    // Mark the final step as visually complete
                    _currentStepIndex = _activeSteps.Length - 1;
                    _currentStepComplete = true;
                }

                StateHasChanged();
            });
        });

        try
        {
            // _selectedVersion is non-null here because of the guard at the top; the token lets
            // Cancel and Dispose stop the service.
            await FirmwareService.RunUpdateAsync(_selectedVersion, progress, _cts.Token);

            // When the service returns without a handled Complete report, the final step is forced
            // to done here and a snackbar confirms success. When Complete was handled, its message
            // already serves as the result text.
            if (!_updateComplete)
            {
                _updateComplete = true;
                _currentStepIndex = _activeSteps.Length - 1;
                _currentStepComplete = true;
                Snackbar.Add("Firmware update complete!", Severity.Success);
            }
        }
        catch (OperationCanceledException)
        {
            // A cancellation counts as a failed update with a fixed message, but unlike other
            // errors it raises no snackbar.
            _updateFailed = true;
            _errorMessage = "Update was cancelled.";
            _updateComplete = true;
        }
        catch (Exception ex)
        {
            _updateFailed = true;
            _errorMessage = ex.Message;
            _updateComplete = true;
            Snackbar.Add($"Firmware update failed: {ex.Message}", Severity.Error);
        }

        // Renders the final outcome of every path, since the progress handler only rerenders for
        // reports.
        StateHasChanged();
    }

    private void UpdateStepSubStages(int stepIndex, string? message, int? downloadPercent)
    {
        // Ignores indices outside the table and blank messages, so empty reports add nothing.
        if (stepIndex < 0 || stepIndex >= _stepSubStages.Length || string.IsNullOrWhiteSpace(message))
            return;

        var stage = _stepSubStages[stepIndex];
        var normalized = message.Trim();

        // Step-1 messages that carry a percentage replace the previous entry when it starts with
        // "Downloading", case-insensitive. A run of messages such as "Downloading 10%" then
        // "Downloading 55%" therefore leaves one entry holding the latest text.
        if (stepIndex == 1 && downloadPercent.HasValue)
        {
            if (stage.Count > 0 && stage[^1].StartsWith("Downloading", StringComparison.OrdinalIgnoreCase))
            {
                stage[^1] = normalized;
                return;
            }

            stage.Add(normalized);
            return;
        }

        // For other steps, a message equal to the one just recorded is skipped; a repeat of an
        // earlier, non-adjacent message is still added.
        if (stage.Count == 0 || !string.Equals(stage[^1], normalized, StringComparison.Ordinal))
        {
            stage.Add(normalized);
        }
    }

    private void Cancel()
    {
        // Signals the running update before closing the dialog; when no update was started, _cts
        // is null and only the dialog closes.
        _cts?.Cancel();
        MudDialog.Cancel();
    }

    // ──────────────────── Connection monitoring ──────────────

    private async void OnConnectionChanged(object? sender, BratetoConnectionChangedEventArgs e)
    {
        // The event can be raised off the renderer's context, so the rerender is routed through
        // InvokeAsync.
        await InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        // Unsubscribes first so a late connection event cannot rerender a disposed component, then
        // cancels and releases any update token source.
        ConnectionState.ConnectionChanged -= OnConnectionChanged;
        _cts?.Cancel();
        _cts?.Dispose();
    }
}
