/*
 * Builds a dense app bar above the routed page and keeps its controls in step with the connection,
 * data read and panel layout services. The connect button switches between connecting and
 * disconnecting. The read button starts a read with the connection's firmware version and reports
 * the outcome in a snackbar, and the firmware button opens a modal dialog. Connection and battery
 * events fill two cached strings that the bar shows, while read progress and layout changes only
 * trigger a re-render. One helper builds every panel toggle, colouring and marking each button by
 * the visibility flag it flips.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using ZalmeVan.FocusNet;
using ZalmeVan.MauiConfigurator.Components.Shared;
using ZalmeVan.MauiConfigurator.Services;

namespace ZalmeVan.MauiConfigurator.Components.Layout;

/// <summary>
/// App bar with the connection, the data read, the firmware update and the view and panel
/// toggles; the page renders below it.
/// </summary>
public class MainLayout : LayoutComponentBase, IDisposable
{
    [Inject] private BratetoConnectionService ConnectionService { get; set; } = null!;
    [Inject] private BratetoDataReadService DataReadService { get; set; } = null!;
    [Inject] private PanelLayoutState LayoutState { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    // Injected so that they listen to the API before the first read; nothing else here uses them.
    [Inject] private BratetoProfileStateService ProfileState { get; set; } = null!;
    [Inject] private BratetoGraFxStateService GraFxState { get; set; } = null!;
    [Inject] private BratetoConfigEditorStateService EditorState { get; set; } = null!;

    /// <summary>
    /// The last connection message shown in the bar; it keeps its value until a later event
    /// replaces it.
    /// </summary>
    private string? _statusMessage;
    /// <summary>
    /// Formatted battery text, set when a battery reading arrives; it is shown only while
    /// connected.
    /// </summary>
    private string? _battery;

    /// <summary>
    /// Only the Connected status counts; Connecting and every other status read as not connected.
    /// </summary>
    private bool IsConnected => ConnectionService.Status == BratetoConnectionStatus.Connected;

    /// <summary>
    /// Each handler attached here is detached in Dispose.
    /// </summary>
    protected override void OnInitialized()
    {
        ConnectionService.ConnectionChanged += OnConnectionChanged;
        ConnectionService.BatteryLevelReceived += OnBatteryLevelReceived;
        DataReadService.ProgressChanged += OnReadProgressChanged;
        LayoutState.Changed += OnLayoutChanged;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "brateto-layout");

        builder.OpenComponent<MudAppBar>(2);
        builder.AddComponentParameter(3, "Class", "brateto-appbar");
        builder.AddComponentParameter(4, "Dense", true);
        builder.AddComponentParameter(5, "Elevation", 0);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(bar =>
        {
            bar.OpenComponent<MudText>(7);
            bar.AddComponentParameter(8, "Typo", Typo.subtitle1);
            bar.AddComponentParameter(9, "Class", "brateto-appbar-title mr-4");
            bar.AddAttribute(10, "ChildContent", (RenderFragment)(b => b.AddContent(11, "BRATETO Configurator")));
            bar.CloseComponent();

            bar.OpenComponent<MudButton>(12);
            // Filled while disconnected and outlined once connected. The button is disabled during
            // Connecting, so a second attempt cannot start partway through a connect.
            bar.AddComponentParameter(13, "Variant", IsConnected ? Variant.Outlined : Variant.Filled);
            bar.AddComponentParameter(14, "Color", Color.Primary);
            bar.AddComponentParameter(15, "Size", Size.Small);
            bar.AddComponentParameter(16, "Disabled", ConnectionService.Status == BratetoConnectionStatus.Connecting);
            bar.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleConnectionAsync));
            bar.AddAttribute(18, "ChildContent", (RenderFragment)(b => b.AddContent(19, IsConnected ? "Disconnect" : "Connect")));
            bar.CloseComponent();

            bar.OpenComponent<MudChip<string>>(20);
            bar.AddComponentParameter(21, "Size", (Size?)Size.Small);
            bar.AddComponentParameter(22, "Color", (Color?)(IsConnected ? Color.Success : Color.Default));
            bar.AddComponentParameter(23, "Variant", (Variant?)Variant.Outlined);
            // Shows the status enum's name as it is.
            bar.AddAttribute(24, "ChildContent", (RenderFragment)(b => b.AddContent(25, ConnectionService.Status.ToString())));
            bar.CloseComponent();

            bar.OpenComponent<MudText>(26);
            bar.AddComponentParameter(27, "Typo", Typo.caption);
            bar.AddComponentParameter(28, "Class", "brateto-appbar-status");
            bar.AddAttribute(29, "ChildContent", (RenderFragment)(b => b.AddContent(30, _statusMessage)));
            bar.CloseComponent();

            // The cached battery text survives a disconnect, so this check hides it until the
            // device is connected again.
            if (IsConnected && _battery is not null)
            {
                bar.OpenComponent<MudText>(31);
                bar.AddComponentParameter(32, "Typo", Typo.caption);
                bar.AddComponentParameter(33, "Class", "brateto-battery ml-2");
                bar.AddAttribute(34, "ChildContent", (RenderFragment)(b => b.AddContent(35, _battery)));
                bar.CloseComponent();
            }

            bar.OpenComponent<MudSpacer>(36);
            bar.CloseComponent();

            // The bar appears while a read runs and stays after it ends for as long as Progress
            // remains above zero.
            if (DataReadService.IsReading || DataReadService.Progress > 0)
            {
                bar.OpenElement(37, "div");
                bar.AddAttribute(38, "class", "brateto-read-progress mr-2");
                bar.OpenComponent<MudProgressLinear>(39);
                bar.AddComponentParameter(40, "Color", Color.Primary);
                // Progress is a fraction scaled to the bar's percent range, so 0.25 shows as 25.
                bar.AddComponentParameter(41, "Value", DataReadService.Progress * 100);
                bar.CloseComponent();
                bar.OpenComponent<MudText>(42);
                bar.AddComponentParameter(43, "Typo", Typo.caption);
                bar.AddComponentParameter(44, "Class", "brateto-muted");
                bar.AddAttribute(45, "ChildContent", (RenderFragment)(b => b.AddContent(46, DataReadService.CurrentActivity)));
                bar.CloseComponent();
                bar.CloseElement();
            }

            bar.OpenComponent<MudButton>(47);
            bar.AddComponentParameter(48, "Variant", Variant.Outlined);
            bar.AddComponentParameter(49, "Color", Color.Primary);
            bar.AddComponentParameter(50, "Size", Size.Small);
            bar.AddComponentParameter(51, "Class", "mr-2");
            // Reading needs a connection and is blocked while a read is already running.
            bar.AddComponentParameter(52, "Disabled", !IsConnected || DataReadService.IsReading);
            bar.AddComponentParameter(53, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ReadDataAsync));
            bar.AddAttribute(54, "ChildContent", (RenderFragment)(b => b.AddContent(55, "Read BRATETO data")));
            bar.CloseComponent();

            bar.OpenComponent<MudButton>(56);
            bar.AddComponentParameter(57, "Variant", Variant.Outlined);
            bar.AddComponentParameter(58, "Color", Color.Secondary);
            bar.AddComponentParameter(59, "Size", Size.Small);
            bar.AddComponentParameter(60, "Class", "mr-2");
            bar.AddComponentParameter(61, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenFirmwareUpdateAsync));
            bar.AddAttribute(62, "ChildContent", (RenderFragment)(b => b.AddContent(63, "Firmware update")));
            bar.CloseComponent();

            // Each lambda reads the flag at click time and passes its inverse to the layout state.
            // That keeps the toggle correct even after a panel's own close button has changed the
            // flag.
            AddToggle(bar, 64, Icons.Material.Filled.MusicNote, "Music player", LayoutState.MusicPlayerVisible,
                () => LayoutState.SetMusicPlayerVisible(!LayoutState.MusicPlayerVisible));
            AddToggle(bar, 65, Icons.Material.Filled.Animation, "GraFx previewer", LayoutState.GraFxPreviewerVisible,
                () => LayoutState.SetGraFxPreviewerVisible(!LayoutState.GraFxPreviewerVisible));
            AddToggle(bar, 66, Icons.Material.Filled.Style, "Blade style library", LayoutState.BladeStyleLibraryVisible,
                () => LayoutState.SetBladeStyleLibraryVisible(!LayoutState.BladeStyleLibraryVisible));
            AddToggle(bar, 67, Icons.Material.Filled.VerticalSplit, "Left panel", LayoutState.LeftVisible,
                () => LayoutState.SetLeftVisible(!LayoutState.LeftVisible));
            AddToggle(bar, 68, Icons.Material.Filled.ViewSidebar, "Right panel", LayoutState.RightVisible,
                () => LayoutState.SetRightVisible(!LayoutState.RightVisible));
            AddToggle(bar, 69, Icons.Material.Filled.Terminal, "Bottom panel", LayoutState.BottomVisible,
                () => LayoutState.SetBottomVisible(!LayoutState.BottomVisible));
        }));
        builder.CloseComponent();

        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "brateto-main");
        // The routed page renders inside this container, below the app bar.
        builder.AddContent(72, Body);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// A region gives each toggle its own sequence numbering, so every call can reuse the inner
    /// numbers 0 to 6 without clashing in the diff.
    /// </summary>
    private void AddToggle(RenderTreeBuilder builder, int sequence, string icon, string title, bool active, Action toggle)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudIconButton>(0);
        builder.AddComponentParameter(1, "Icon", icon);
        builder.AddComponentParameter(2, "Size", Size.Small);
        // Active toggles get the primary colour and aria-pressed true, so the state is exposed
        // both visually and to assistive tools.
        builder.AddComponentParameter(3, "Color", active ? Color.Primary : Color.Default);
        builder.AddComponentParameter(4, "Title", title);
        builder.AddComponentParameter(5, "aria-pressed", active ? "true" : "false");
        builder.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, toggle));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private async Task ToggleConnectionAsync()
    {
        // Any status other than Connected leads to a connect attempt.
        if (IsConnected)
            await ConnectionService.DisconnectAsync();
        else
            await ConnectionService.ConnectAsync(reverseSearch: false);
    }

    private async Task ReadDataAsync()
    {
        // Passes the connection's firmware version to the read. Only SF_SUCCESS counts as success;
        // any other status is shown by name in an error snackbar.
        var status = await DataReadService.ReadAsync(ConnectionService.FirmwareVersion);
        if (status == FocusApi.ReadSaberStatus.SF_SUCCESS)
            Snackbar.Add("BRATETO data read.", Severity.Success);
        else
            Snackbar.Add($"Reading BRATETO data failed: {status}", Severity.Error);
    }

    private Task OpenFirmwareUpdateAsync()
    {
        // Backdrop clicks are disabled, so clicking outside the dialog does not close it.
        var options = new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true, BackdropClick = false };
        // Nothing here reads the dialog's result; the task is handed back as it is.
        return DialogService.ShowAsync<FirmwareUpdateDialog>("Firmware update", options);
    }

    private void OnConnectionChanged(object? sender, BratetoConnectionChangedEventArgs e)
    {
        // On connect, the bar shows the port and asks for a battery reading, which this layout
        // expects to receive through BatteryLevelReceived.
        if (e.Status == BratetoConnectionStatus.Connected)
        {
            _statusMessage = $"Connected to {e.PortName}";
            ConnectionService.RequestBattery();
        }
        else if (e.Message is not null)
        {
            // Other statuses replace the message only when they carry one; otherwise the previous
            // text stays.
            _statusMessage = e.Message;
        }
        // Re-renders on every status, even when the message is unchanged, so the button and the
        // status chip follow the new status.
        InvokeAsync(StateHasChanged);
    }

    private void OnBatteryLevelReceived(object? sender, BratetoBatteryLevelEventArgs e)
    {
        // For example, 80 percent and 3.874 volts read "Battery 80% · 3.87 V", with the voltage
        // rounded to two decimals.
        _battery = $"Battery {e.Percentage}% · {e.Voltage:0.00} V";
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The progress values are read straight from the service at render time, so the event
    /// arguments are not needed.
    /// </summary>
    private void OnReadProgressChanged(object? sender, BratetoDataReadProgressEventArgs e) => InvokeAsync(StateHasChanged);

    private void OnLayoutChanged(object? sender, EventArgs e) => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Detaching stops the services from calling into this layout after it is disposed.
    /// </summary>
    public void Dispose()
    {
        ConnectionService.ConnectionChanged -= OnConnectionChanged;
        ConnectionService.BatteryLevelReceived -= OnBatteryLevelReceived;
        DataReadService.ProgressChanged -= OnReadProgressChanged;
        LayoutState.Changed -= OnLayoutChanged;
    }
}
