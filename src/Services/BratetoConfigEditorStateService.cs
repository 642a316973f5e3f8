/*
 * Keeps a single editing target, which is a sound font, blade profile, color profile or the main
 * config, and raises Changed whenever it moves. Each Select method sets SelectionType and nulls
 * the other selected items, so at most one of them is set. The main config is not picked by the
 * user; it arrives through the SD service's RootConfigDiscovered event, subscribed once the
 * connection service hands over a FocusApi. Dispose removes that subscription.
 */
using ZalmeVan.FocusNet;
using ZalmeVan.FocusNet.CustomEventArgs;
using ZalmeVan.FocusNet.Models;

namespace ZalmeVan.MauiConfigurator.Services;

/// <summary>
/// Tracks which config item the user has selected for editing.
/// It also observes root config discovery so the main config can be selected
/// for editing alongside sound fonts and blade profiles.
/// </summary>
public sealed class BratetoConfigEditorStateService : IDisposable {
    private readonly BratetoConnectionService _connectionService;
    private FocusApi _focusApi;
    private CrystalConfig _mainConfig;

    public BratetoConfigEditorStateService(BratetoConnectionService connectionService) {
        _connectionService = connectionService;
        // The lookup is attempted only here. If no FocusApi is available yet, no handler is
        // attached and MainConfig stays null.
        TryEnsureFocusApi();
    }

    public event EventHandler Changed;

    public BratetoConfigEditorSelectionType SelectionType { get; private set; }
    public SoundFont SelectedSoundFont { get; private set; }
    public BladeProfile SelectedBladeProfile { get; private set; }
    public ColorProfile SelectedColorProfile { get; private set; }
    /// <summary>
    /// Null until the root config is discovered, and kept when the selection changes.
    /// </summary>
    public CrystalConfig MainConfig => _mainConfig;

    /// <summary>
    /// Returns whichever config container is currently displayed/editable.
    /// </summary>
    public CrystalConfig SelectedConfig => SelectionType switch {
        BratetoConfigEditorSelectionType.SoundFont => SelectedSoundFont?.CrystalConfig,
        BratetoConfigEditorSelectionType.BladeProfile => SelectedBladeProfile?.CrystalConfig,
        BratetoConfigEditorSelectionType.MainConfig => _mainConfig,
        _ => null,
    };

    public void SelectSoundFont(SoundFont font) {
        SelectionType = BratetoConfigEditorSelectionType.SoundFont;
        SelectedSoundFont = font;
        SelectedBladeProfile = null;
        SelectedColorProfile = null;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void SelectBladeProfile(BladeProfile profile) {
        SelectionType = BratetoConfigEditorSelectionType.BladeProfile;
        SelectedBladeProfile = profile;
        SelectedSoundFont = null;
        SelectedColorProfile = null;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void SelectMainConfig() {
        SelectionType = BratetoConfigEditorSelectionType.MainConfig;
        SelectedSoundFont = null;
        SelectedBladeProfile = null;
        SelectedColorProfile = null;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void SelectColorProfile(ColorProfile profile) {
        // Color profiles have no branch in SelectedConfig, so this selection makes SelectedConfig
        // null.
        SelectionType = BratetoConfigEditorSelectionType.ColorProfile;
        SelectedColorProfile = profile;
        SelectedSoundFont = null;
        SelectedBladeProfile = null;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Resets to None, which also makes SelectedConfig null; MainConfig itself is kept.
    /// </summary>
    public void ClearSelection() {
        SelectionType = BratetoConfigEditorSelectionType.None;
        SelectedSoundFont = null;
        SelectedBladeProfile = null;
        SelectedColorProfile = null;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private bool TryEnsureFocusApi() {
        // Returns early once subscribed, so the handler is never attached twice.
        if (_focusApi != null) {
            return true;
        }
        if (!_connectionService.TryGetFocusApi(out FocusApi focusApi)) {
            return false;
        }
        _focusApi = focusApi;
        _focusApi.SdService.RootConfigDiscovered += OnRootConfigDiscovered;
        return true;
    }

    private void OnRootConfigDiscovered(object sender, RootConfigDiscoveredEventArgs e) {
        // Replaces the stored config and notifies listeners even when the main config is not the
        // current selection.
        _mainConfig = e.Configuration;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose() {
        // Nothing was subscribed if no FocusApi was obtained, so there is nothing to detach.
        if (_focusApi == null) {
            return;
        }
        _focusApi.SdService.RootConfigDiscovered -= OnRootConfigDiscovered;
    }
}
