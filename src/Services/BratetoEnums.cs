/*
 * Defines the shared status, volume-channel, editor-selection and firmware-update phase values
 * used by the services and components.
 */
namespace ZalmeVan.MauiConfigurator.Services;

public enum BratetoConnectionStatus
{
    Disconnected,
    Connecting,
    Connected,
    /// <summary>
    /// ConnectionLost is distinct from Disconnected, but RemoteControlPanel treats both of them as
    /// not connected.
    /// </summary>
    ConnectionLost,
}

public enum BratetoVolumeType
{
    Main,
    Ui,
    Vocal,
}

public enum BratetoConfigEditorSelectionType
{
    None,
    SoundFont,
    BladeProfile,
    ColorProfile,
    MainConfig,
}

/// <summary>
/// Phases of BratetoFirmwareService.RunUpdateAsync; a "Done" value closes the phase before it.
/// </summary>
public enum FirmwareUpdateStep
{
    MassStorage,
    MassStorageDone,
    Downloading,
    DownloadDone,
    Extracting,
    ExtractDone,
    PlacingFile,
    PlaceFileDone,
    WaitingForReset,
    ResetDetected,
    Bootloader,
    BootloaderDone,
    WaitingForReboot,
    Verifying,
    VerifyDone,
    Complete,
}
