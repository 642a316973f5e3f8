using System.Collections.Immutable;
using ZalmeVan.FocusNet.Models;

namespace ZalmeVan.MauiConfigurator.Services;

/// <summary>One blade profile's style settings: its config properties whose names begin with "style".</summary>
public sealed record BladeStyleEntry(BladeProfile Profile, ImmutableArray<BratetoProperty> Settings);

/// <summary>
/// Gathers the style settings of the blade profiles read from the saber and copies one entry's
/// settings onto another blade profile.
/// </summary>
public sealed class BladeStyleLibraryService : IDisposable
{
    private readonly BratetoProfileStateService _profileState;
    private readonly IBratetoConnectionState _connectionState;

    public BladeStyleLibraryService(BratetoProfileStateService profileState, IBratetoConnectionState connectionState)
    {
        _profileState = profileState;
        _connectionState = connectionState;
        _profileState.Changed += OnProfileStateChanged;
        Rebuild();
    }

    public event EventHandler? Changed;

    public ImmutableArray<BladeStyleEntry> Styles { get; private set; } = ImmutableArray<BladeStyleEntry>.Empty;

    /// <summary>
    /// Stores each setting of the entry in the target's config and, while a transport exists,
    /// sends it as name=value.
    /// </summary>
    public void Apply(BladeStyleEntry entry, BladeProfile target)
    {
        _connectionState.TryGetTransport(out var transport);
        foreach (var setting in entry.Settings)
        {
            var property = target.CrystalConfig.BratetoProperties
                .FirstOrDefault(p => string.Equals(p.Name, setting.Name, StringComparison.OrdinalIgnoreCase));
            if (property is null)
                target.CrystalConfig.BratetoProperties.Add(new BratetoProperty { Name = setting.Name, Value = setting.Value });
            else
                property.Value = setting.Value;

            transport?.SendRaw($"{setting.Name}={setting.Value}");
        }

        _profileState.NotifyChanged();
    }

    private void OnProfileStateChanged(object? sender, EventArgs e) => Rebuild();

    private void Rebuild()
    {
        Styles = _profileState.BladeProfiles
            .Select(profile => new BladeStyleEntry(profile, profile.CrystalConfig.BratetoProperties
                .Where(p => p.Name.StartsWith("style", StringComparison.OrdinalIgnoreCase))
                .Select(p => new BratetoProperty { Name = p.Name, Value = p.Value })
                .ToImmutableArray()))
            .ToImmutableArray();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose() => _profileState.Changed -= OnProfileStateChanged;
}
