namespace ZalmeVan.MauiConfigurator.Services;

/// <summary>
/// Read side of the serial link that components use: its status, the firmware version it read and
/// the command transport while one exists.
/// </summary>
public interface IBratetoConnectionState
{
    BratetoConnectionStatus Status { get; }

    string? FirmwareVersion { get; }

    event EventHandler<BratetoConnectionChangedEventArgs>? ConnectionChanged;

    bool TryGetTransport(out IBratetoCommandTransport? transport);
}
