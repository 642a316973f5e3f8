/*
 * Renders a music-player panel whose controls send commands to the connected device through a
 * command transport taken from the connection state. The soundfont and track lists come from the
 * profile state service. LoadFonts rebuilds them on init, on profile changes and on reconnect, and
 * the active-selection service keeps the chosen font in step in both directions. Each device
 * command goes through TryExecute, which does nothing when no transport is available, and the
 * device controls are disabled while not connected. Volume changes pass through a one-shot timer,
 * so a slider drag sends only the value it settles on. The three service subscriptions made in
 * OnInitialized are removed in Dispose, which also disposes the timer.
 */
using System.Collections.Immutable;
using ZalmeVan.FocusNet.Models;
using ZalmeVan.MauiConfigurator.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace ZalmeVan.MauiConfigurator.Components.Editors;

/// <summary>
/// Component written directly in C# through BuildRenderTree instead of Razor markup; it implements
/// IDisposable so that Blazor calls Dispose when it removes the component, which detaches the
/// service event handlers.
/// </summary>
public class MusicPlayer : ComponentBase, IDisposable
{
    /// <summary>
    /// SVG markup handed as-is to the Icon and StartIcon parameters of the MudBlazor components
    /// below.
    /// </summary>
    private const string IconMusicNote = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 3v10.55c-.59-.34-1.27-.55-2-.55-2.21 0-4 1.79-4 4s1.79 4 4 4 4-1.79 4-4V7h4V3h-6z\"/>";
    private const string IconSave = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17 3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V7l-4-4zm-5 16c-1.66 0-3-1.34-3-3s1.34-3 3-3 3 1.34 3 3-1.34 3-3 3zm3-10H5V5h10v4z\"/>";
    private const string IconClose = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z\"/>";
    private const string IconPlay = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M8 5v14l11-7z\"/>";
    private const string IconPauseCircle = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M12,2C6.48,2,2,6.48,2,12s4.48,10,10,10s10-4.48,10-10S17.52,2,12,2z M11,16H9V8h2V16z M15,16h-2V8h2V16z\"/></g></g>";
    private const string IconStop = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M6 6h12v12H6z\"/>";

    /// <summary>
    /// Holds every soundfont from the profile, including those with no local tracks;
    /// UpdateLocalTrackCount searches this list, so a selected font that is missing from the
    /// dropdown still resolves to its real track count.
    /// </summary>
    private List<FontItem> _fonts = new();
    /// <summary>
    /// Holds only the fonts with at least one local track; only these are offered in the soundfont
    /// dropdown, and HasFonts tests this list.
    /// </summary>
    private List<FontItem> _fontsWithTracks = new();
    /// <summary>
    /// Holds a font's own Index value, not a position in either list.
    /// </summary>
    private int _selectedFontIndex;
    /// <summary>
    /// Zero means "random or according to shuffle"; 1 to _localTrackCount picks a specific track,
    /// and _selectedISaberTrack follows the same rule against _iSaberTrackCount.
    /// </summary>
    private int _selectedLocalTrack;
    private int _selectedISaberTrack;
    private int _localTrackCount;
    private int _iSaberTrackCount;
    /// <summary>
    /// Slider value from 0 to 100; the starting 50 is shown but not sent to the device until the
    /// slider moves.
    /// </summary>
    private int _volume = 50;
    /// <summary>
    /// Holds 0, 1 or 2 as listed in the shuffle select (Random, In sequence, No recurring) and is
    /// passed unchanged to SetShuffle.
    /// </summary>
    private int _shuffleMode;
    /// <summary>
    /// One-shot timer that is replaced on every slider change; only the newest one is kept so it
    /// can be disposed.
    /// </summary>
    private System.Threading.Timer? _volumeDebounce;
    /// <summary>
    /// Last slider value, read by the timer callback when it fires rather than captured when the
    /// timer was created.
    /// </summary>
    private int _pendingVolume;

    [Inject] private PanelLayoutState LayoutState { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private BratetoActiveSelectionService ActiveSelection { get; set; } = null!;
    [Inject] private BratetoProfileStateService ProfileState { get; set; } = null!;
    [Inject] private IBratetoConnectionState ConnectionState { get; set; } = null!;

    /// <summary>
    /// Evaluated on every render, so the disabled state of the controls and the info alert track
    /// the connection status as of the last render.
    /// </summary>
    private bool IsConnected => ConnectionState.Status == BratetoConnectionStatus.Connected;
    private bool HasFonts => _fontsWithTracks.Count > 0;

    /// <summary>
    /// Sequence numbers are fixed literals per call site, so that Blazor's diff can match frames
    /// between renders. Items emitted in loops reuse the same numbers on each pass, and the
    /// conditional alert keeps its numbers whether or not it is shown. The structure is a root div
    /// holding a header, then a body with an optional alert and a grid of three cards.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "brateto-music");

        // Header
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "brateto-music-header");
        builder.OpenComponent<MudIcon>(4);
        builder.AddComponentParameter(5, "Icon", IconMusicNote);
        builder.AddComponentParameter(6, "Size", Size.Small);
        builder.AddComponentParameter(7, "Class", "brateto-music-header-icon");
        builder.CloseComponent();
        builder.OpenComponent<MudText>(9);
        builder.AddComponentParameter(10, "Typo", Typo.subtitle1);
        builder.AddComponentParameter(11, "Class", "brateto-panel-title");
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(b => b.AddContent(13, "Music Player")));
        builder.CloseComponent();
        builder.OpenComponent<MudSpacer>(15);
        builder.CloseComponent();
        builder.OpenComponent<MudButton>(17);
        builder.AddComponentParameter(18, "Variant", Variant.Filled);
        builder.AddComponentParameter(19, "Color", Color.Primary);
        builder.AddComponentParameter(20, "Size", Size.Small);
        // The button is disabled while disconnected; SaveConfig still checks for a transport
        // because the status can change between renders.
        builder.AddComponentParameter(21, "Disabled", !IsConnected);
        builder.AddComponentParameter(22, "StartIcon", IconSave);
        // Passing this as the receiver makes Blazor re-render this component after the handler
        // returns, so field changes made in handlers appear without an explicit StateHasChanged.
        builder.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveConfig));
        builder.AddAttribute(24, "ChildContent", (RenderFragment)(b => b.AddContent(25, "Save config")));
        builder.CloseComponent();
        builder.OpenComponent<MudIconButton>(27);
        builder.AddComponentParameter(28, "Icon", IconClose);
        builder.AddComponentParameter(29, "Size", Size.Small);
        builder.AddComponentParameter(30, "Color", Color.Default);
        builder.AddComponentParameter(31, "Title", "Close panel");
        builder.AddComponentParameter(32, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClosePanel));
        builder.CloseComponent();
        builder.CloseElement();

        // Body
        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "brateto-music-body");
        if (!IsConnected)
        {
            builder.OpenComponent<MudAlert>(36);
            builder.AddComponentParameter(37, "Severity", Severity.Info);
            builder.AddComponentParameter(38, "Dense", true);
            builder.AddComponentParameter(39, "Class", "brateto-music-alert");
            builder.AddAttribute(40, "ChildContent", (RenderFragment)(b => b.AddContent(41, "Connect to a BRATETO device to use the music player.")));
            builder.CloseComponent();
        }

        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "brateto-music-grid");

        // Soundfont card
        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "brateto-music-card");
        builder.OpenComponent<MudText>(46);
        builder.AddComponentParameter(47, "Typo", Typo.overline);
        builder.AddComponentParameter(48, "Class", "brateto-music-card-title");
        builder.AddAttribute(49, "ChildContent", (RenderFragment)(b => b.AddContent(50, "SOUNDFONT")));
        builder.CloseComponent();
        builder.OpenComponent<MudText>(52);
        builder.AddComponentParameter(53, "Typo", Typo.caption);
        builder.AddComponentParameter(54, "Class", "brateto-muted");
        builder.AddAttribute(55, "ChildContent", (RenderFragment)(b => b.AddContent(56, "Soundfont")));
        builder.CloseComponent();
        builder.OpenComponent<MudSelect<int>>(58);
        // Value and ValueChanged are bound by hand: the select shows _selectedFontIndex, and
        // OnFontSelected must store the new value or the select would revert on the next render.
        builder.AddComponentParameter(59, "Value", _selectedFontIndex);
        builder.AddComponentParameter(60, "ValueChanged", EventCallback.Factory.Create<int>(this, OnFontSelected));
        builder.AddComponentParameter(61, "Variant", Variant.Outlined);
        builder.AddComponentParameter(62, "Dense", true);
        // Also disabled when no font has tracks, because the list would be empty.
        builder.AddComponentParameter(63, "Disabled", !IsConnected || !HasFonts);
        builder.AddAttribute(64, "ChildContent", (RenderFragment)(b =>
        {
            // Each item's Value is the font's Index, matching the meaning of _selectedFontIndex,
            // so gaps or ordering in the indices do not matter.
            foreach (var font in _fontsWithTracks)
            {
                b.OpenComponent<MudSelectItem<int>>(65);
                b.AddComponentParameter(66, "Value", font.Index);
                b.AddAttribute(67, "ChildContent", (RenderFragment)(c => c.AddContent(68, font.Name)));
                b.CloseComponent();
            }
        }));
        builder.CloseComponent();
        builder.OpenComponent<MudText>(70);
        builder.AddComponentParameter(71, "Typo", Typo.caption);
        builder.AddComponentParameter(72, "Class", "brateto-muted mt-2");
        builder.AddAttribute(73, "ChildContent", (RenderFragment)(b => b.AddContent(74, "Track")));
        builder.CloseComponent();
        builder.OpenComponent<MudSelect<int>>(76);
        builder.AddComponentParameter(77, "Value", _selectedLocalTrack);
        // Only stores the choice; nothing reaches the device until the Play local track button is
        // pressed.
        builder.AddComponentParameter(78, "ValueChanged", EventCallback.Factory.Create<int>(this, v => { _selectedLocalTrack = v; }));
        builder.AddComponentParameter(79, "Variant", Variant.Outlined);
        builder.AddComponentParameter(80, "Dense", true);
        builder.AddComponentParameter(81, "Disabled", !IsConnected);
        builder.AddAttribute(82, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudSelectItem<int>>(83);
            b.AddComponentParameter(84, "Value", 0);
            b.AddAttribute(85, "ChildContent", (RenderFragment)(c => c.AddContent(86, "Random or according to shuffle")));
            b.CloseComponent();
            // Runs from 1 to the count inclusive; for a count of 3 the items are 0, 1, 2 and 3,
            // and for a count of 0 only the random item is shown.
            for (var i = 1; i <= _localTrackCount; i++)
            {
                // A for loop shares one variable across iterations, so each lambda needs its own
                // copy or every item would render the final value of i.
                var idx = i;
                b.OpenComponent<MudSelectItem<int>>(87);
                b.AddComponentParameter(88, "Value", idx);
                b.AddAttribute(89, "ChildContent", (RenderFragment)(c =>
                {
                    c.AddContent(90, "Track ");
                    c.AddContent(91, idx);
                }));
                b.CloseComponent();
            }
        }));
        builder.CloseComponent();
        builder.OpenComponent<MudButton>(93);
        builder.AddComponentParameter(94, "Variant", Variant.Filled);
        builder.AddComponentParameter(95, "Color", Color.Primary);
        builder.AddComponentParameter(96, "FullWidth", true);
        builder.AddComponentParameter(97, "Disabled", !IsConnected);
        builder.AddComponentParameter(98, "Class", "brateto-music-action-btn mt-2");
        builder.AddComponentParameter(99, "StartIcon", IconPlay);
        builder.AddComponentParameter(100, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PlayLocalTrack));
        builder.AddAttribute(101, "ChildContent", (RenderFragment)(b => b.AddContent(102, "Play local track")));
        builder.CloseComponent();
        builder.CloseElement();

        // iSaber card
        builder.OpenElement(104, "div");
        builder.AddAttribute(105, "class", "brateto-music-card");
        builder.OpenComponent<MudText>(106);
        builder.AddComponentParameter(107, "Typo", Typo.overline);
        builder.AddComponentParameter(108, "Class", "brateto-music-card-title");
        builder.AddAttribute(109, "ChildContent", (RenderFragment)(b => b.AddContent(110, "iSABER TRACKS")));
        builder.CloseComponent();
        builder.OpenComponent<MudText>(112);
        builder.AddComponentParameter(113, "Typo", Typo.caption);
        builder.AddComponentParameter(114, "Class", "brateto-muted");
        builder.AddAttribute(115, "ChildContent", (RenderFragment)(b => b.AddContent(116, "Track")));
        builder.CloseComponent();
        builder.OpenComponent<MudSelect<int>>(118);
        builder.AddComponentParameter(119, "Value", _selectedISaberTrack);
        // As with the local track, the choice is stored and sent only when Play iSaber track is
        // pressed.
        builder.AddComponentParameter(120, "ValueChanged", EventCallback.Factory.Create<int>(this, v => { _selectedISaberTrack = v; }));
        builder.AddComponentParameter(121, "Variant", Variant.Outlined);
        builder.AddComponentParameter(122, "Dense", true);
        builder.AddComponentParameter(123, "Disabled", !IsConnected);
        builder.AddAttribute(124, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudSelectItem<int>>(125);
            b.AddComponentParameter(126, "Value", 0);
            b.AddAttribute(127, "ChildContent", (RenderFragment)(c => c.AddContent(128, "Random or according to shuffle")));
            b.CloseComponent();
            // The count comes from ProfileState.ISaberTrackCount, refreshed in LoadFonts.
            for (var i = 1; i <= _iSaberTrackCount; i++)
            {
                var idx = i;
                b.OpenComponent<MudSelectItem<int>>(129);
                b.AddComponentParameter(130, "Value", idx);
                b.AddAttribute(131, "ChildContent", (RenderFragment)(c =>
                {
                    c.AddContent(132, "Track ");
                    c.AddContent(133, idx);
                }));
                b.CloseComponent();
            }
        }));
        builder.CloseComponent();
        builder.OpenComponent<MudButton>(135);
        builder.AddComponentParameter(136, "Variant", Variant.Filled);
        builder.AddComponentParameter(137, "Color", Color.Primary);
        builder.AddComponentParameter(138, "FullWidth", true);
        builder.AddComponentParameter(139, "Disabled", !IsConnected);
        builder.AddComponentParameter(140, "Class", "brateto-music-action-btn mt-2");
        builder.AddComponentParameter(141, "StartIcon", IconPlay);
        builder.AddComponentParameter(142, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PlayISaberTrack));
        builder.AddAttribute(143, "ChildContent", (RenderFragment)(b => b.AddContent(144, "Play iSaber track")));
        builder.CloseComponent();
        builder.CloseElement();

        // Playback card
        builder.OpenElement(146, "div");
        builder.AddAttribute(147, "class", "brateto-music-card");
        builder.OpenComponent<MudText>(148);
        builder.AddComponentParameter(149, "Typo", Typo.overline);
        builder.AddComponentParameter(150, "Class", "brateto-music-card-title");
        builder.AddAttribute(151, "ChildContent", (RenderFragment)(b => b.AddContent(152, "PLAYBACK")));
        builder.CloseComponent();

        builder.OpenElement(154, "div");
        builder.AddAttribute(155, "class", "brateto-music-transport");
        builder.OpenComponent<MudButton>(156);
        builder.AddComponentParameter(157, "Variant", Variant.Outlined);
        builder.AddComponentParameter(158, "Color", Color.Primary);
        builder.AddComponentParameter(159, "Disabled", !IsConnected);
        builder.AddComponentParameter(160, "Class", "brateto-music-action-btn");
        builder.AddComponentParameter(161, "StartIcon", IconPauseCircle);
        // A single PauseTrack command serves both pause and resume.
        builder.AddComponentParameter(162, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PauseResume));
        builder.AddAttribute(163, "ChildContent", (RenderFragment)(b => b.AddContent(164, "Pause / Resume")));
        builder.CloseComponent();
        builder.OpenComponent<MudButton>(166);
        builder.AddComponentParameter(167, "Variant", Variant.Outlined);
        builder.AddComponentParameter(168, "Color", Color.Primary);
        builder.AddComponentParameter(169, "Disabled", !IsConnected);
        builder.AddComponentParameter(170, "Class", "brateto-music-action-btn");
        builder.AddComponentParameter(171, "StartIcon", IconStop);
        builder.AddComponentParameter(172, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Stop));
        builder.AddAttribute(173, "ChildContent", (RenderFragment)(b => b.AddContent(174, "Stop")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<MudText>(176);
        builder.AddComponentParameter(177, "Typo", Typo.caption);
        builder.AddComponentParameter(178, "Class", "brateto-muted mt-3");
        builder.AddAttribute(179, "ChildContent", (RenderFragment)(b => b.AddContent(180, "Volume")));
        builder.CloseComponent();
        builder.OpenElement(182, "div");
        builder.AddAttribute(183, "class", "brateto-music-vol-row");
        builder.OpenComponent<MudSlider<int>>(184);
        // Each ValueChanged updates _volume at once, so the number beside the slider follows the
        // drag even though the device command is deferred.
        builder.AddComponentParameter(185, "Value", _volume);
        builder.AddComponentParameter(186, "ValueChanged", EventCallback.Factory.Create<int>(this, OnVolumeChanged));
        builder.AddComponentParameter(187, "Min", 0);
        builder.AddComponentParameter(188, "Max", 100);
        builder.AddComponentParameter(189, "Step", 1);
        builder.AddComponentParameter(190, "Disabled", !IsConnected);
        builder.CloseComponent();
        builder.OpenElement(192, "span");
        builder.AddAttribute(193, "class", "brateto-music-vol-value");
        builder.AddContent(194, _volume);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<MudText>(196);
        builder.AddComponentParameter(197, "Typo", Typo.caption);
        builder.AddComponentParameter(198, "Class", "brateto-muted mt-3");
        builder.AddAttribute(199, "ChildContent", (RenderFragment)(b => b.AddContent(200, "Shuffle mode")));
        builder.CloseComponent();
        builder.OpenComponent<MudSelect<int>>(202);
        // Sent to the device immediately on change, unlike volume, which is deferred.
        builder.AddComponentParameter(203, "Value", _shuffleMode);
        builder.AddComponentParameter(204, "ValueChanged", EventCallback.Factory.Create<int>(this, OnShuffleModeChanged));
        builder.AddComponentParameter(205, "Variant", Variant.Outlined);
        builder.AddComponentParameter(206, "Dense", true);
        builder.AddComponentParameter(207, "Disabled", !IsConnected);
        builder.AddAttribute(208, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<MudSelectItem<int>>(209);
            b.AddComponentParameter(210, "Value", 0);
            b.AddAttribute(211, "ChildContent", (RenderFragment)(c => c.AddContent(212, "Random")));
            b.CloseComponent();
            b.OpenComponent<MudSelectItem<int>>(214);
            b.AddComponentParameter(215, "Value", 1);
            b.AddAttribute(216, "ChildContent", (RenderFragment)(c => c.AddContent(217, "In sequence")));
            b.CloseComponent();
            b.OpenComponent<MudSelectItem<int>>(219);
            b.AddComponentParameter(220, "Value", 2);
            b.AddAttribute(221, "ChildContent", (RenderFragment)(c => c.AddContent(222, "No recurring")));
            b.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// LoadFonts runs before the first render, so the first render already has the font and track
    /// lists filled.
    /// </summary>
    protected override void OnInitialized()
    {
        ConnectionState.ConnectionChanged += OnConnectionChanged;
        ProfileState.Changed += OnProfileStateChanged;
        ActiveSelection.SelectionChanged += OnActiveSelectionChanged;
        LoadFonts();
    }

    /// <summary>
    /// Rebuilds both font lists and picks the selected font. For example, with fonts 1 (0 tracks),
    /// 2 (5) and 3 (2) and an active selection of 3, font 3 is chosen. With no active selection and
    /// a stored index that is not in the filtered list, font 2 (the first with tracks) is chosen.
    /// </summary>
    private void LoadFonts()
    {
        var soundFonts = ProfileState.SoundFonts;
        _fonts = soundFonts.Select(f => new FontItem(f.Index, f.Name, f.LocalTrackCount)).ToList();

        _fontsWithTracks = _fonts.Where(f => f.LocalTrackCount > 0).ToList();

        var active = ActiveSelection.SelectedSoundFont;
        // The shared selection wins only when that font has local tracks; otherwise it is ignored
        // here.
        if (active is not null && _fontsWithTracks.Any(f => f.Index == active.Index))
        {
            _selectedFontIndex = active.Index;
        }
        else if (_fontsWithTracks.Count > 0 && !_fontsWithTracks.Any(f => f.Index == _selectedFontIndex))
        {
            _selectedFontIndex = _fontsWithTracks[0].Index;
        }

        // Track counts are refreshed last so the local count reflects the font chosen above.
        _iSaberTrackCount = ProfileState.ISaberTrackCount;
        UpdateLocalTrackCount();
    }

    /// <summary>
    /// Looks up the selected font in _fonts (all fonts) and sets the count to 0 if it is not found.
    /// A track choice beyond the new count falls back to 0: for example, track 4 selected with a
    /// new font of 2 tracks becomes "random".
    /// </summary>
    private void UpdateLocalTrackCount()
    {
        var font = _fonts.FirstOrDefault(f => f.Index == _selectedFontIndex);
        _localTrackCount = font?.LocalTrackCount ?? 0;
        if (_selectedLocalTrack > _localTrackCount)
        {
            _selectedLocalTrack = 0;
        }
    }

    /// <summary>
    /// Service events may be raised outside the renderer's synchronization context; InvokeAsync
    /// moves StateHasChanged onto it, and the returned task is discarded.
    /// </summary>
    private void OnProfileStateChanged(object? sender, EventArgs e)
    {
        LoadFonts();
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Only a transition to Connected reloads the lists. Other statuses just re-render, so the
    /// controls disable and the alert appears while the old lists remain.
    /// </summary>
    private async void OnConnectionChanged(object? sender, BratetoConnectionChangedEventArgs e)
    {
        if (e.Status == BratetoConnectionStatus.Connected)
        {
            LoadFonts();
        }

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The local fields are set before telling the shared selection. If that call raises
    /// SelectionChanged back here, OnActiveSelectionChanged finds the index already equal and only
    /// re-renders. The device is told last, through TryExecute.
    /// </summary>
    private void OnFontSelected(int index)
    {
        _selectedFontIndex = index;
        UpdateLocalTrackCount();
        ActiveSelection.SelectSoundFontByIndex(index);
        TryExecute(t => t.SelectFont(index));
    }

    /// <summary>
    /// A zero selection is sent as null, leaving the choice to the device's shuffle setting; any
    /// other value is sent as the track number.
    /// </summary>
    private void PlayLocalTrack()
    {
        if (_selectedLocalTrack == 0)
            TryExecute(t => t.PlayLocalTrack(null));
        else
            TryExecute(t => t.PlayLocalTrack(_selectedLocalTrack));
    }

    /// <summary>
    /// Same zero-to-null mapping as PlayLocalTrack, applied to the second track list.
    /// </summary>
    private void PlayISaberTrack()
    {
        if (_selectedISaberTrack == 0)
            TryExecute(t => t.PlayISaberTrack(null));
        else
            TryExecute(t => t.PlayISaberTrack(_selectedISaberTrack));
    }

    private void PauseResume()
    {
        TryExecute(t => t.PauseTrack());
    }

    private void Stop()
    {
        TryExecute(t => t.StopTrack());
    }

    /// <summary>
    /// Each call disposes the previous timer and starts a new one that fires once after 40 ms, so
    /// only a value that holds for 40 ms is sent. For example, if the slider moves 50, 51, 52 with
    /// each step under 40 ms apart, the first two timers are disposed before firing and only 52 is
    /// sent. The callback runs on a thread-pool thread.
    /// </summary>
    private void OnVolumeChanged(int value)
    {
        _volume = value;
        _pendingVolume = value;
        _volumeDebounce?.Dispose();
        _volumeDebounce = new System.Threading.Timer(_ =>
        {
            TryExecute(t => t.SetVolume(BratetoVolumeType.Main, _pendingVolume));
        }, null, dueTime: 40, period: Timeout.Infinite);
    }

    private void OnShuffleModeChanged(int mode)
    {
        _shuffleMode = mode;
        TryExecute(t => t.SetShuffle(mode));
    }

    /// <summary>
    /// Checks for a transport only to warn the user; TryExecute checks again itself. The success
    /// message is added after SaveConfig returns, so an exception from the transport skips it.
    /// </summary>
    private void SaveConfig()
    {
        if (!ConnectionState.TryGetTransport(out _))
        {
            Snackbar.Add("Connect to a BRATETO device first.", Severity.Warning);
            return;
        }
        TryExecute(t => t.SaveConfig());
        Snackbar.Add("Config saved.", Severity.Success);
    }

    /// <summary>
    /// Fetches the transport on every call, so each command goes to the current connection. Without
    /// one it returns quietly, and exceptions thrown by the work are not caught here.
    /// </summary>
    private void TryExecute(Action<IBratetoCommandTransport> work)
    {
        if (!ConnectionState.TryGetTransport(out var transport))
            return;
        work(transport);
    }

    /// <summary>
    /// Mirrors changes from the shared selection. A null selection leaves the current font in
    /// place. There is no check for local tracks here, so the index may point to a font absent from
    /// the dropdown; UpdateLocalTrackCount still finds it in _fonts. The component re-renders in
    /// every case.
    /// </summary>
    private void OnActiveSelectionChanged(object? sender, EventArgs e)
    {
        var selected = ActiveSelection.SelectedSoundFont;
        if (selected is not null && selected.Index != _selectedFontIndex)
        {
            _selectedFontIndex = selected.Index;
            UpdateLocalTrackCount();
        }
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Hides the panel through the shared layout state and sends nothing to the device.
    /// </summary>
    private void ClosePanel()
    {
        LayoutState.SetMusicPlayerVisible(false);
    }

    /// <summary>
    /// Detaches the same three handlers attached in OnInitialized, so the long-lived services stop
    /// calling into a removed component, and disposes any pending volume timer.
    /// </summary>
    public void Dispose()
    {
        ConnectionState.ConnectionChanged -= OnConnectionChanged;
        ProfileState.Changed -= OnProfileStateChanged;
        ActiveSelection.SelectionChanged -= OnActiveSelectionChanged;
        _volumeDebounce?.Dispose();
    }

    /// <summary>
    /// Holds only the soundfont fields this component reads: the index, the display name and the
    /// local track count.
    /// </summary>
    private record FontItem(int Index, string Name, int LocalTrackCount);
}
