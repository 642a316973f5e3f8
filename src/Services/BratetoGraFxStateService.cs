using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using ZalmeVan.FocusNet;
using ZalmeVan.FocusNet.CustomEventArgs;
using ZalmeVan.FocusNet.Models;

namespace ZalmeVan.MauiConfigurator.Services
{
    /// <summary>
    /// Manages the BRATETO dashboard's cached GraFX configs. The cache is cleared once per
    /// session, when the import activity reports "Connecting". GraFX configs discovered
    /// afterwards are added to the cache.
    /// </summary>
    public sealed class BratetoGraFxStateService : IDisposable
    {
        private readonly BratetoConnectionService _connectionService;
        private FocusApi? _focusApi;
        private bool _clearedForRun;
        private readonly object _sync = new();
        private ImmutableArray<GraFxConfig> _graFxConfigs = ImmutableArray<GraFxConfig>.Empty;

        /// <summary>Raised whenever the cached GraFX configs change, so the dashboard can re-evaluate.</summary>
        public event EventHandler? Changed;

        public BratetoGraFxStateService(BratetoConnectionService connectionService)
        {
            _connectionService = connectionService;
            TryEnsureFocusApi();
        }

        public ImmutableArray<GraFxConfig> GraFxConfigs => _graFxConfigs;

        /// <summary>
        /// GraFxLinkLabels is parallel to this array: label i names property i, so both must keep
        /// the same length and order. That order also decides which link GetLinkedGraFxConfig
        /// returns.
        /// </summary>
        private static readonly string[] GraFxLinkProperties = { "style_grafx1", "style_grafx2", "style_grafx3" };
        private static readonly string[] GraFxLinkLabels = { "Main blade", "Aux (ls2)", "Aux (ls1/ls2)" };

        /// <summary>
        /// Resolves every GraFX config the blade is linked to, going through the
        /// <c>style_grafx1</c>/<c>style_grafx2</c>/<c>style_grafx3</c> BRATETO properties
        /// rather than a single fixed property. Only links whose referenced GraFX
        /// config is currently cached are returned.
        /// </summary>
        public IReadOnlyList<GraFxLink> GetLinkedGraFxConfigs(BladeProfile? bladeProfile)
        {
            if (bladeProfile?.CrystalConfig?.BratetoProperties is null)
                return Array.Empty<GraFxLink>();

            // The field is read once. The array is immutable and only ever replaced whole under
            // _sync, so the loop sees one consistent set without locking.
            var configs = _graFxConfigs;
            var links = new List<GraFxLink>();

            for (int i = 0; i < GraFxLinkProperties.Length; i++)
            {
                var propName = GraFxLinkProperties[i];
                var prop = bladeProfile.CrystalConfig.BratetoProperties
                    .FirstOrDefault(p => string.Equals(p.Name, propName, StringComparison.OrdinalIgnoreCase));
                if (prop?.Value is null)
                    continue;

                // BRATETO properties store the GraFX config's folder number, e.g. "7".
                // GraFX config folders are named with the folder's number as a prefix,
                // hence the GetFolderNumber() matching below.
                if (!int.TryParse(prop.Value.Trim(), out var graFxFolderNumber) || graFxFolderNumber < 0)
                    continue;

                // If several cached configs share the number, the earliest-added one wins.
                var config = configs.FirstOrDefault(c => GetFolderNumber(c.Name) == graFxFolderNumber);
                if (config is not null)
                    links.Add(new GraFxLink(GraFxLinkLabels[i], propName, config));
            }

            return links;
        }

        /// <summary>
        /// Folder names are "{number}-{name}"; returns the numeric prefix before the
        /// first '-', or -1 if missing/unparseable.
        /// </summary>
        private static int GetFolderNumber(string? folderName)
        {
            if (folderName is null)
                return -1;
            var dashIndex = folderName.IndexOf('-');
            // Only the prefix before the first dash is parsed: "7-Fire" gives 7, "12-a-b" gives
            // 12, "Fire" gives -1. A leading dash parses the whole name, so "-3" gives -3.
            return int.TryParse(dashIndex > 0 ? folderName.AsSpan(0, dashIndex) : folderName.AsSpan(), out var n) ? n : -1;
        }

        /// <summary>
        /// Convenience accessor for the first link only, for callers that only
        /// care about one GraFX.
        /// </summary>
        public GraFxConfig? GetLinkedGraFxConfig(BladeProfile? bladeProfile)
        {
            var links = GetLinkedGraFxConfigs(bladeProfile);
            // Links follow property order, so the main blade link comes first when present.
            return links.Count > 0 ? links[0].Config : null;
        }

        private bool TryEnsureFocusApi()
        {
            if (_focusApi is not null)
                return true;

            if (!_connectionService.TryGetFocusApi(out var api))
                return false;

            _focusApi = api;
            _focusApi.ImportActivityChanged += OnImportActivityChanged;
            _focusApi.SdService.GraFxDiscovered += OnGraFxDiscovered;
            return true;
        }

        private void OnImportActivityChanged(object? sender, ImportActivityChangedEventArgs e)
        {
            if (string.Equals(e.Activity, "Connecting", StringComparison.OrdinalIgnoreCase))
                ClearOncePerRun();

            // Re-arm once the activity is cleared, so the next "Connecting" starts a new session.
            if (string.IsNullOrWhiteSpace(e.Activity))
                _clearedForRun = false;
        }

        private void ClearOncePerRun()
        {
            // Repeated "Connecting" reports within one session clear the cache only once. The flag
            // resets when the activity goes blank.
            if (_clearedForRun)
                return;

            _clearedForRun = true;
            lock (_sync)
            {
                _graFxConfigs = ImmutableArray<GraFxConfig>.Empty;
            }

            // Raised outside the lock so handlers can read GraFxConfigs or call back in without
            // contention.
            Changed?.Invoke(this, EventArgs.Empty);
        }

        private void OnGraFxDiscovered(object? sender, GraFxDiscoveredEventArgs e)
        {
            if (e.config is null)
                return;

            lock (_sync)
            {
                // This appends without checking for duplicates. ImmutableArray.Add returns a new
                // array, so readers holding the old one are unaffected.
                _graFxConfigs = _graFxConfigs.Add(e.config);
            }

            Changed?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            if (_focusApi is null)
                return;

            _focusApi.ImportActivityChanged -= OnImportActivityChanged;
            _focusApi.SdService.GraFxDiscovered -= OnGraFxDiscovered;
        }
    }

    /// <summary>
    /// One GraFX config the current blade is linked to via a <c>style_grafx*</c>
    /// BRATETO property, e.g. the main blade channel or an aux channel.
    /// </summary>
    /// <param name="ChannelLabel">Display label, e.g. "Main blade".</param>
    /// <param name="PropertyName">The BRATETO property name, e.g. "style_grafx1".</param>
    /// <param name="Config">The resolved GraFX config.</param>
    public sealed record GraFxLink(string ChannelLabel, string PropertyName, GraFxConfig Config);
}
