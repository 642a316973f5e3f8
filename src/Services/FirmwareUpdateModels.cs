using System;

namespace ZalmeVan.MauiConfigurator.Services
{
    /// <summary>
    /// Firmware package metadata returned from the package server.
    /// Pure data, free of UI dependencies.
    /// </summary>
    public sealed record FirmwareVersionInfo
    {
        public int FirmwareVersionId { get; init; }
        /// <summary>
        /// VersionName and DownloadUrl default to empty rather than null; the nullable strings
        /// below stay null unless set.
        /// </summary>
        public string VersionName { get; init; } = string.Empty;
        public string DownloadUrl { get; init; } = string.Empty;
        public bool CurrentVersion { get; init; }
        public string? DefaultPackageUrl { get; init; }
        public DateTime ReleaseDate { get; init; }
        public string? ReleaseType { get; init; }
        public string? Changelog { get; init; }
    }

    /// <summary>
    /// Snapshot of the firmware update's current state, reported as the update
    /// advances through its stages.
    /// </summary>
    public sealed record FirmwareUpdateProgress(
        FirmwareUpdateStep Step,
        string Message,
        int? DownloadPercent = null);
}
