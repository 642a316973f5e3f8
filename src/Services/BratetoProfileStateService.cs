using System.Collections.Immutable;
using ZalmeVan.FocusNet;
using ZalmeVan.FocusNet.CustomEventArgs;
using ZalmeVan.FocusNet.Models;

namespace ZalmeVan.MauiConfigurator.Services;

/// <summary>
/// Holds the sound fonts and profiles of the last successful read. The lists are taken from the
/// API when its import activity goes blank at the end of a read, and the active selection then
/// starts at the saber's current font (the main config's "font" setting).
/// </summary>
public sealed class BratetoProfileStateService : IDisposable
{
    private readonly BratetoConnectionService _connectionService;
    private readonly BratetoActiveSelectionService _activeSelection;
    private FocusApi? _focusApi;
    private string? _saberDrive;

    public BratetoProfileStateService(BratetoConnectionService connectionService, BratetoActiveSelectionService activeSelection)
    {
        _connectionService = connectionService;
        _activeSelection = activeSelection;
        _connectionService.SaberDriveDiscovered += OnSaberDriveDiscovered;
        if (_connectionService.TryGetFocusApi(out var focusApi))
        {
            _focusApi = focusApi;
            _focusApi!.ImportActivityChanged += OnImportActivityChanged;
        }
    }

    public event EventHandler? Changed;

    public ImmutableArray<SoundFont> SoundFonts { get; private set; } = ImmutableArray<SoundFont>.Empty;
    public ImmutableArray<BladeProfile> BladeProfiles { get; private set; } = ImmutableArray<BladeProfile>.Empty;
    public ImmutableArray<ColorProfile> ColorProfiles { get; private set; } = ImmutableArray<ColorProfile>.Empty;
    public int ISaberTrackCount { get; private set; }

    public void NotifyChanged() => Changed?.Invoke(this, EventArgs.Empty);

    private void OnSaberDriveDiscovered(object? sender, SaberDriveDiscoveredEventArgs e) => _saberDrive = e.Data;

    private void OnImportActivityChanged(object? sender, ImportActivityChangedEventArgs e)
    {
        // A failed read leaves the API's lists empty, so the previous state is kept.
        if (!string.IsNullOrWhiteSpace(e.Activity) || _focusApi is null || _focusApi.SoundFonts.Count == 0)
            return;

        SoundFonts = _focusApi.SoundFonts.ToImmutableArray();
        BladeProfiles = _focusApi.BladeProfiles.ToImmutableArray();
        ColorProfiles = _focusApi.ColorProfiles.ToImmutableArray();
        ISaberTrackCount = _focusApi.ISaberTrackCount;

        var currentFont = int.TryParse(_focusApi.MainConfig?.Get("font"), out var index) ? index : 0;
        _activeSelection.Initialize(SoundFonts, BladeProfiles, ColorProfiles, currentFont);
        NotifyChanged();
    }

    /// <summary>
    /// Renames the font folders on the card ("N-Name") so that their numbers follow the given order.
    /// Returns false when no saber is connected or its card is not known from a read.
    /// </summary>
    public async Task<bool> ReorderSoundFontsAsync(IReadOnlyList<string> orderedNames, IProgress<string> progress)
    {
        if (_connectionService.Status != BratetoConnectionStatus.Connected || _saberDrive is null || !Directory.Exists(_saberDrive))
            return false;

        var fonts = orderedNames
            .Select(name => SoundFonts.First(f => f.Name == name))
            .ToList();

        return await Task.Run(() =>
        {
            // Two passes, so that a new folder name never meets an old one that is still in place.
            for (var i = 0; i < fonts.Count; i++)
            {
                progress.Report($"Preparing {fonts[i].Name} ({i + 1}/{fonts.Count})…");
                var temporary = Path.Combine(_saberDrive, $".reorder-{i}");
                Directory.Move(fonts[i].FolderPath, temporary);
                fonts[i].FolderPath = temporary;
            }

            for (var i = 0; i < fonts.Count; i++)
            {
                progress.Report($"Moving {fonts[i].Name} to position {i + 1}/{fonts.Count}…");
                var target = Path.Combine(_saberDrive, $"{i + 1}-{fonts[i].Name}");
                Directory.Move(fonts[i].FolderPath, target);
                fonts[i].FolderPath = target;
                fonts[i].Index = i;
                fonts[i].VisibleIndex = i + 1;
            }

            SoundFonts = fonts.ToImmutableArray();
            NotifyChanged();
            return true;
        });
    }

    public void Dispose()
    {
        _connectionService.SaberDriveDiscovered -= OnSaberDriveDiscovered;
        if (_focusApi is not null)
            _focusApi.ImportActivityChanged -= OnImportActivityChanged;
    }
}
