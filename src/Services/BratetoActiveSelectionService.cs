/*
 * Holds the active sound font, blade profile and color profile for the loaded bank, and mirrors
 * that choice onto each item's Selected flag. Initialize stores the three lists and picks a
 * starting font. The Select methods change the choice afterwards, and Clear drops everything.
 * Picking a font also selects the blade and color profile that the font points to. Every public
 * change that goes through ends with one SelectionChanged event, raised after all flags are
 * updated.
 */
using System.Collections.Immutable;
using ZalmeVan.FocusNet.Models;

namespace ZalmeVan.MauiConfigurator.Services;

public sealed class BratetoActiveSelectionService {
    /// <summary>
    /// The lists start empty so the Apply loops run over nothing before Initialize is called.
    /// </summary>
    private ImmutableArray<SoundFont> _soundFonts = ImmutableArray<SoundFont>.Empty;
    private ImmutableArray<BladeProfile> _bladeProfiles = ImmutableArray<BladeProfile>.Empty;
    private ImmutableArray<ColorProfile> _colorProfiles = ImmutableArray<ColorProfile>.Empty;

    public event EventHandler SelectionChanged;

    public SoundFont SelectedSoundFont { get; private set; }
    public BladeProfile SelectedBladeProfile { get; private set; }
    public ColorProfile SelectedColorProfile { get; private set; }

    public void Initialize(
        ImmutableArray<SoundFont> soundFonts,
        ImmutableArray<BladeProfile> bladeProfiles,
        ImmutableArray<ColorProfile> colorProfiles,
        int bankIndex) {
        _soundFonts = soundFonts;
        _bladeProfiles = bladeProfiles;
        _colorProfiles = colorProfiles;

        // Prefers the font whose Index matches bankIndex. With fonts indexed 0, 1 and 2 and a
        // bankIndex of 5, the first font is taken; an empty list gives null.
        SoundFont activeFont = soundFonts.FirstOrDefault(f => f.Index == bankIndex)
            ?? (soundFonts.Length > 0 ? soundFonts[0] : null);

        // Both profiles come from the chosen font, so a null font clears both profile selections
        // too.
        ApplySoundFontSelection(activeFont);
        ApplyBladeProfileSelection(activeFont?.BladeProfile);
        ApplyColorProfileSelection(activeFont?.ColorProfile);
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Clear() {
        _soundFonts = ImmutableArray<SoundFont>.Empty;
        _bladeProfiles = ImmutableArray<BladeProfile>.Empty;
        _colorProfiles = ImmutableArray<ColorProfile>.Empty;
        SelectedSoundFont = null;
        SelectedBladeProfile = null;
        SelectedColorProfile = null;
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SelectSoundFont(SoundFont font) {
        ApplySoundFontSelection(font);
        ApplyBladeProfileSelection(font?.BladeProfile);
        ApplyColorProfileSelection(font?.ColorProfile);
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// An index with no matching font changes nothing and raises no event.
    /// </summary>
    public void SelectSoundFontByIndex(int index) {
        SoundFont font = _soundFonts.FirstOrDefault(f => f.Index == index);
        if (font != null) {
            SelectSoundFont(font);
        }
    }

    public void SelectBladeProfile(BladeProfile profile) {
        ApplyBladeProfileSelection(profile);
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void SelectColorProfile(ColorProfile profile) {
        ApplyColorProfileSelection(profile);
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ApplySoundFontSelection(SoundFont activeFont) {
        SelectedSoundFont = activeFont;
        // Items are matched by reference, so only items that are the passed object get flagged. A
        // null or unlisted object leaves every flag false.
        foreach (SoundFont font in _soundFonts) {
            font.Selected = ReferenceEquals(font, activeFont);
        }
    }

    private void ApplyBladeProfileSelection(BladeProfile activeProfile) {
        SelectedBladeProfile = activeProfile;
        foreach (BladeProfile profile in _bladeProfiles) {
            profile.Selected = ReferenceEquals(profile, activeProfile);
        }
    }

    private void ApplyColorProfileSelection(ColorProfile activeProfile) {
        SelectedColorProfile = activeProfile;
        foreach (ColorProfile profile in _colorProfiles) {
            profile.Selected = ReferenceEquals(profile, activeProfile);
        }
    }
}
