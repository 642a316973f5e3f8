// Stand-in for ZalmeVan.FocusNet.SdCard.SdService (the maker's device library, not served).
using ZalmeVan.FocusNet.CustomEventArgs;
using ZalmeVan.FocusNet.Models;

namespace ZalmeVan.FocusNet.SdCard;

public class SdService
{
    private const int DriveTimeoutMs = 3000;
    private readonly Commands _commands;
    private TaskCompletionSource<string>? _driveReply;

    public SdService(Commands commands)
    {
        _commands = commands;
        _commands.BrateToDataReceived += OnDataReceived;
    }

    public string? FirmwareVersion { get; set; }

    /// <summary>The saber's card folder from its last drive= reply, or null.</summary>
    public string? SaberDrive { get; private set; }

    public event EventHandler<SaberDriveDiscoveredEventArgs>? SaberDriveDiscovered;
    public event EventHandler<RootConfigDiscoveredEventArgs>? RootConfigDiscovered;
    public event EventHandler<GraFxDiscoveredEventArgs>? GraFxDiscovered;

    /// <summary>Sends "massstorage" and waits up to 3 s for the drive= reply; SaberDrive stays null without one.</summary>
    public void CheckAndSetupMassStorage()
    {
        var reply = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _driveReply = reply;
        SaberDrive = null;
        _commands.MassStorage();
        reply.Task.Wait(DriveTimeoutMs);
    }

    public void OnRootConfigDiscovered(CrystalConfig config) =>
        RootConfigDiscovered?.Invoke(this, new RootConfigDiscoveredEventArgs(config));

    public void OnGraFxDiscovered(GraFxConfig config) =>
        GraFxDiscovered?.Invoke(this, new GraFxDiscoveredEventArgs(config));

    // Every drive= line counts, also one that answers a plain Commands.MassStorage().
    private void OnDataReceived(object? sender, BrateToDataEventArgs e)
    {
        if (!_commands.Parser.TryParseDrive(e.Data, out var drive))
            return;
        SaberDrive = drive;
        SaberDriveDiscovered?.Invoke(this, new SaberDriveDiscoveredEventArgs(drive));
        _driveReply?.TrySetResult(drive);
    }
}
