/*
 * Renders the right-hand remote-control panel by building its render tree by hand, and sends each
 * button or slider action to the saber through TryExecute. TryExecute skips the action when the
 * connection state gives no transport. OnInitializedAsync subscribes to ConnectionChanged, and
 * Dispose unsubscribes. On each change the panel re-renders, and when the status becomes Connected
 * it reads the three volumes from ConnectionService. The lockup, drag and mute flags change only
 * through this panel's own clicks. The volume fields change through the sliders and through
 * ReadVolumesAsync.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using ZalmeVan.MauiConfigurator.Services;

namespace ZalmeVan.MauiConfigurator.Components.Shell;

/// <summary>
/// Right panel: the saber's remote actions through the command transport. The volume sliders are
/// filled from the saber's config after connecting; every control is disabled while disconnected.
/// </summary>
public class RemoteControlPanel : ComponentBase, IDisposable
{
    [Inject] private PanelLayoutState LayoutState { get; set; } = null!;
    [Inject] private BratetoConnectionService ConnectionService { get; set; } = null!;
    [Inject] private IBratetoConnectionState ConnectionState { get; set; } = null!;

    /// <summary>
    /// These flags start false and are never read from the saber. A flag is flipped inside its
    /// command lambda, so it changes only when a transport was obtained. The button label then
    /// names the next action.
    /// </summary>
    private bool _lockup;
    private bool _drag;
    private bool _muted;
    /// <summary>
    /// The volumes stay 0 until ReadVolumesAsync succeeds; the sliders keep them within 0 to 100.
    /// </summary>
    private int _mainVolume;
    private int _uiVolume;
    private int _vocalVolume;

    /// <summary>
    /// Only Connected counts, so Connecting and ConnectionLost both disable every control.
    /// </summary>
    private bool IsConnected => ConnectionState.Status == BratetoConnectionStatus.Connected;

    protected override async Task OnInitializedAsync()
    {
        // The subscription comes first, and an immediate read covers a link that was already up
        // when the panel was created.
        ConnectionState.ConnectionChanged += OnConnectionChanged;
        if (IsConnected)
            await ReadVolumesAsync();
    }

    /// <summary>
    /// Every sequence number is a constant so that Blazor can diff renders. Each helper opens a
    /// region, so its inner numbers can restart at 0 on every call.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Class", "brateto-panel");
        builder.AddComponentParameter(2, "Square", true);
        builder.AddComponentParameter(3, "Elevation", 0);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(panel =>
        {
            panel.OpenComponent<DockPanelHeader>(5);
            panel.AddComponentParameter(6, "Title", "REMOTE CONTROL");
            panel.AddComponentParameter(7, "OnHide", EventCallback.Factory.Create(this, () => LayoutState.SetRightVisible(false)));
            panel.CloseComponent();

            panel.OpenElement(8, "div");
            panel.AddAttribute(9, "class", "brateto-panel-body");

            // The outer sequence numbers (10, 11, 14 to 18) must differ from one another within
            // this fragment and must not change between renders.
            AddSection(panel, 10, "BLADE", section =>
            {
                AddButton(section, 0, "Power on", t => t.PowerOn());
                AddButton(section, 1, "Power off", t => t.PowerOff());
                AddButton(section, 2, "Clash", t => t.Clash());
                AddButton(section, 3, "Stab", t => t.Stab());
                AddButton(section, 4, "Swing", t => t.Swing());
                AddButton(section, 5, "Spin", t => t.Spin());
                AddButton(section, 6, "Slash", t => t.Slash());
                AddButton(section, 7, "Blaster", t => t.Blaster());
                AddButton(section, 8, "Force", t => t.Force());
                AddButton(section, 9, "Force clash", t => t.ForceClash());
                // The assignment flips the field and passes its new value. For example, with
                // _lockup false a click sets it true and sends SetLockup(true), and the next
                // render shows "Lockup off".
                AddButton(section, 10, _lockup ? "Lockup off" : "Lockup on", t => t.SetLockup(_lockup = !_lockup));
                AddButton(section, 11, _drag ? "Drag off" : "Drag on", t => t.SetDrag(_drag = !_drag));
            });

            AddSection(panel, 11, "SOUND", section =>
            {
                // Mute works like the lockup toggle: the click flips _muted and sends the new
                // state.
                AddButton(section, 0, _muted ? "Unmute" : "Mute", t => t.SetMute(_muted = !_muted));
                // A null track number is passed, so no particular track is named.
                AddButton(section, 1, "Start track", t => t.StartTrack(null));
                AddButton(section, 2, "Stop track", t => t.StopTrack());
            });

            AddVolume(panel, 14, "Main", BratetoVolumeType.Main, _mainVolume);
            AddVolume(panel, 15, "UI", BratetoVolumeType.Ui, _uiVolume);
            AddVolume(panel, 16, "Vocal", BratetoVolumeType.Vocal, _vocalVolume);

            AddSection(panel, 17, "USB AND STORAGE", section =>
            {
                // These two return a Task, but the Action discards it, so the click does not await
                // the USB call.
                AddButton(section, 0, "USB start", t => t.StartUsbAsync());
                AddButton(section, 1, "USB end", t => t.EndUsbAsync());
                AddButton(section, 2, "Mass storage", t => t.StartMassStorage());
            });

            AddSection(panel, 18, "SAVE", section =>
            {
                AddButton(section, 0, "Save config", t => t.SaveConfig());
                AddButton(section, 1, "Save font config", t => t.SaveFontConfig());
                AddButton(section, 2, "Save prefs", t => t.SavePrefs());
            });

            panel.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The title is a caption MudText. The buttons callback writes into the grid div that follows
    /// it, with its own sequence numbers nested inside this region.
    /// </summary>
    private static void AddSection(RenderTreeBuilder builder, int sequence, string title, Action<RenderTreeBuilder> buttons)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "brateto-remote-section");
        builder.OpenComponent<MudText>(2);
        builder.AddComponentParameter(3, "Typo", Typo.caption);
        builder.AddComponentParameter(4, "Class", "brateto-panel-subtitle");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(b => b.AddContent(6, title)));
        builder.CloseComponent();
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "brateto-remote-grid");
        buttons(builder);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Disabled is worked out at render time, so it changes only when the panel re-renders; this is
    /// why OnConnectionChanged calls StateHasChanged. The callback's receiver is this component, so
    /// a click also re-renders the panel and refreshes the toggle labels.
    /// </summary>
    private void AddButton(RenderTreeBuilder builder, int sequence, string text, Action<IBratetoCommandTransport> command)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Variant", Variant.Outlined);
        builder.AddComponentParameter(2, "Color", Color.Primary);
        builder.AddComponentParameter(3, "Size", Size.Small);
        builder.AddComponentParameter(4, "Disabled", !IsConnected);
        builder.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TryExecute(command)));
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(b => b.AddContent(7, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The value is copied from the field at render time. The slider shows it, ValueChanged writes
    /// it back through OnVolumeChanged, and the span repeats the number.
    /// </summary>
    private void AddVolume(RenderTreeBuilder builder, int sequence, string label, BratetoVolumeType type, int value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "brateto-remote-volume");
        builder.OpenComponent<MudText>(2);
        builder.AddComponentParameter(3, "Typo", Typo.caption);
        builder.AddComponentParameter(4, "Class", "brateto-muted");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(b => b.AddContent(6, label)));
        builder.CloseComponent();
        builder.OpenComponent<MudSlider<int>>(7);
        builder.AddComponentParameter(8, "Value", value);
        builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<int>(this, v => OnVolumeChanged(type, v)));
        builder.AddComponentParameter(10, "Min", 0);
        builder.AddComponentParameter(11, "Max", 100);
        builder.AddComponentParameter(12, "Disabled", !IsConnected);
        builder.CloseComponent();
        builder.OpenElement(13, "span");
        builder.AddContent(14, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void OnVolumeChanged(BratetoVolumeType type, int value)
    {
        // Vocal, and any other value of the enum, falls to the default branch.
        switch (type)
        {
            case BratetoVolumeType.Main: _mainVolume = value; break;
            case BratetoVolumeType.Ui: _uiVolume = value; break;
            default: _vocalVolume = value; break;
        }
        // The field is stored before the command, so the slider keeps the new value even when no
        // transport is obtained.
        TryExecute(t => t.SetVolume(type, value));
    }

    private void TryExecute(Action<IBratetoCommandTransport> command)
    {
        if (ConnectionState.TryGetTransport(out var transport))
            command(transport);
    }

    /// <summary>
    /// A null result leaves the previous values in place. InvokeAsync brings the re-render back
    /// onto the component's dispatcher after the await.
    /// </summary>
    private async Task ReadVolumesAsync()
    {
        var volumes = await ConnectionService.ReadVolumesAsync();
        if (volumes is null)
            return;
        (_mainVolume, _uiVolume, _vocalVolume) = (volumes.Main, volumes.Ui, volumes.Vocal);
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The method is async void to match the event handler signature. It re-renders first so that
    /// controls enable or disable at once, and it reads the volumes only on Connected.
    /// </summary>
    private async void OnConnectionChanged(object? sender, BratetoConnectionChangedEventArgs e)
    {
        await InvokeAsync(StateHasChanged);
        if (e.Status == BratetoConnectionStatus.Connected)
            await ReadVolumesAsync();
    }

    /// <summary>
    /// Unsubscribing stops the connection state from calling into a disposed panel.
    /// </summary>
    public void Dispose() => ConnectionState.ConnectionChanged -= OnConnectionChanged;
}
