/*
 * Connects the configurator UI to the FocusNet serial stack. EnsureInitialized lazily builds one
 * parser, connection, command, SD-service and API object graph under _sync and subscribes to its
 * events. ConnectAsync runs the library's port scan in the background while stepping through port
 * names to publish progress statuses. A successful connection starts a two-second monitor that
 * reports the link as lost when the port closes or its name leaves the system port list. Every
 * status change except one direct ConnectionLost notice goes through SetStatus, which raises
 * ConnectionChanged. Dispose unhooks the handlers, disconnects and nulls the graph, so a later
 * EnsureInitialized call builds a fresh one.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZalmeVan.FocusNet;
using ZalmeVan.FocusNet.CustomEventArgs;
using ZalmeVan.FocusNet.CustomExceptions;
using ZalmeVan.FocusNet.SdCard;
using RJCP.IO.Ports;
using ZalmeVan.FocusNet.Models;

namespace ZalmeVan.MauiConfigurator.Services;

public sealed class BratetoConnectionService : IBratetoConnectionState, IDisposable
{
    /// <summary>
    /// Guards the object graph and monitor fields. Status, PortName and the firmware fields are
    /// written outside it.
    /// </summary>
    private readonly object _sync = new();
    private readonly SerialLogService _logService;
    private Connection? _connection;
    private Commands? _commands;
    private ResponseParser? _parser;
    private SdService? _sdService;
    private FocusApi? _focusApi;
    /// <summary>
    /// Adapter over _commands. TryGetTransport hands it out only while Status is Connected.
    /// </summary>
    private IBratetoCommandTransport? _transport;
    /// <summary>
    /// Source and task of the current monitor loop. Each start replaces them, and
    /// StopConnectionMonitor cancels and clears them without awaiting the task.
    /// </summary>
    private CancellationTokenSource? _monitorCts;
    private Task? _monitorTask;

    /// <summary>
    /// Handlers run on whichever thread caused the change. For a loss found by the monitor, that is
    /// a thread-pool thread.
    /// </summary>
    public event EventHandler<BratetoConnectionChangedEventArgs>? ConnectionChanged;
    public event EventHandler? FirmwareVersionChanged;

    public event EventHandler<BratetoBatteryLevelEventArgs>? BatteryLevelReceived;

    public BratetoConnectionStatus Status { get; private set; } = BratetoConnectionStatus.Disconnected;
    public string? PortName { get; private set; }
    public string? StatusMessage { get; private set; }
    public string? FirmwareVersion { get; private set; }
    public DateTime? FirmwareDate { get; private set; }
    public event EventHandler<SaberDriveDiscoveredEventArgs>? SaberDriveDiscovered;
    public event EventHandler<ConnectionMadeEventArgs>? BootLoaderConnectionMade;

    public BratetoConnectionService(SerialLogService logService)
    {
        _logService = logService;
    }


    /// <summary>
    /// Builds the graph on first use, so unlike TryGetTransport this returns true even while
    /// disconnected. It returns false only when the graph is null, for example if Dispose ran
    /// between EnsureInitialized and the lock.
    /// </summary>
    public bool TryGetFocusApi(out FocusApi? focusApi)
    {
        EnsureInitialized();

        lock (_sync)
        {
            if (_focusApi is null)
            {
                focusApi = null;
                return false;
            }

            focusApi = _focusApi;
            return true;
        }
    }

    /// <summary>
    /// Does not build the graph: before any initialization, or after Dispose, this returns false.
    /// </summary>
    public bool TryGetTransport(out IBratetoCommandTransport? transport)
    {
        lock (_sync)
        {
            if (_transport is null || Status != BratetoConnectionStatus.Connected)
            {
                transport = null;
                return false;
            }

            transport = _transport;
            return true;
        }
    }

    /// <summary>
    /// Success is the library's Connect result. The Connected status itself is set by
    /// OnConnectionMade when the library raises ConnectionMade, not by this method.
    /// </summary>
    public async Task<bool> ConnectAsync(bool reverseSearch, CancellationToken cancellationToken = default)
    {
        // A call during a connect returns false at once instead of starting a second scan. A call
        // while connected returns true.
        if (Status is BratetoConnectionStatus.Connected or BratetoConnectionStatus.Connecting)
        {
            return Status == BratetoConnectionStatus.Connected;
        }

        SetStatus(BratetoConnectionStatus.Connecting, message:"Scanning COM ports…");
        _logService?.AddInfo("Starting connection scan...");

        try
        {
            EnsureInitialized();

            cancellationToken.ThrowIfCancellationRequested();
            
            // _connection can be null here only if Dispose ran after EnsureInitialized.
            lock (_sync)
            {
                if (_connection is null)
                {
                    SetStatus(BratetoConnectionStatus.Disconnected, message: "Connection not initialized.");
                    return false;
                }
            }

            // Manually cycle through COM ports to provide UI feedback
            var portNames = SerialPortStream.GetPortNames();
            // The sorted list only drives progress messages; the real scan order is decided inside
            // Connect(reverseSearch). Sorting compares strings, not numbers: ports COM3 and COM10
            // sort ascending as COM10, COM3 because '1' precedes '3'.
            var portList = (reverseSearch
                ? portNames.OrderBy(n => n)   // low → high  (COM3, COM5, COM9)
                : portNames.OrderByDescending(n => n)  // high → low (COM9, COM5, COM3)
            ).ToList();

            _logService?.AddInfo($"Found {portList.Count} COM port(s) to scan");

            // Start actual connection attempt in background
            var connectTask = Task.Run(() => _connection.Connect(reverseSearch), cancellationToken);

            // Cycle through ports to show progress
            foreach (var portName in portList)
            {
                // Each name gets a 350 ms status, whichever port Connect is actually probing, and
                // the loop stops early once that task finishes. With three ports and a slow
                // Connect, this shows about 1.05 s of messages. Cancelling during a delay throws
                // into the general catch, which sets Disconnected. Connect does not receive the
                // token, so the cancellation does not stop it.
                SetStatus(BratetoConnectionStatus.Connecting, message:$"Trying {portName}…");
                _logService?.AddInfo($"Attempting connection on {portName}...");
                await Task.Delay(350, cancellationToken);
                if (connectTask.IsCompleted)
                    break;
            }

            // Wait for connection result
            while (!connectTask.IsCompleted)
            {
                // Once the names run out, the generic message is re-sent every 500 ms until
                // Connect returns.
                SetStatus(BratetoConnectionStatus.Connecting, message:"Scanning COM ports…");
                await Task.Delay(500, cancellationToken);
            }

            // Awaiting the finished task rethrows any exception from Connect, such as
            // ConnectionAttemptFailedError, into the catches below.
            var result = await connectTask;
            
            if (!result)
            {
                SetStatus(BratetoConnectionStatus.Disconnected, message:"No device found.");
                _logService?.AddInfo("Connection failed: No BRATETO device found on any COM port");
                return false;
            }

            // Status is not touched here: it is whatever OnConnectionMade set.
            return true;
        }
        catch (ConnectionAttemptFailedError notFound)
        {
            _logService?.AddInfo("Connection failed: No BRATETO device found on any COM port");
            // Keeps the library's exception as the event's Error, alongside a user-facing message.
            SetStatus(BratetoConnectionStatus.Disconnected, notFound, "No device found.");
            return false;
        }
        catch (Exception ex)
        {
            _logService?.AddInfo($"Connection error: {ex.Message}");
            SetStatus(BratetoConnectionStatus.Disconnected, ex);
            return false;
        }
    }

    /// <summary>
    /// Stops the monitor first so the closing port is not also reported as a monitor-detected loss.
    /// This method sets no status itself; any change comes from the library's events reaching
    /// handlers such as OnConnectionLost.
    /// </summary>
    public Task DisconnectAsync()
    {
        StopConnectionMonitor();

        lock (_sync)
        {
            _connection?.Disconnect();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// _connection doubles as the "already built" marker, so handlers are subscribed once per
    /// graph. The construction order follows the constructor dependencies: parser and connection,
    /// then Commands, then SdService and FocusApi, which both take Commands.
    /// </summary>
    private void EnsureInitialized()
    {
        lock (_sync)
        {
            if (_connection is not null)
            {
                return;
            }

            _parser = new ResponseParser();
            var serial = new SerialPortStream();
            _connection = new Connection(serial);
            _commands = new Commands(_parser, _connection);
            _sdService = new SdService(_commands);
            _focusApi = new FocusApi(_commands, _sdService);
            _transport = new FocusNetCommandTransport(_commands);

            _commands.BrateToDataSent += OnBratetoDataSent;
            _commands.BrateToDataReceived += OnBratetoDataReceived;
            _commands.BratetoDataError += OnBratetoDataError;
            _commands.BrateToBatteryLevelReceived += OnBatteryLevelReceived;
            _commands.BRATETOConfigReceived += OnConfigReceived;
            
            _connection.ConnectionMade += OnConnectionMade;
            _connection.ConnectionLost += OnConnectionLost;
            _connection.ConnectionAttemptFailed += OnConnectionAttemptFailed;
            _connection.BootLoaderConnectionMade += OnBootLoaderConnectionMade;

            _sdService.SaberDriveDiscovered += OnSaberDriveDiscovered;
            
        }
    }

    /// <summary>
    /// PortName is set before SetStatus so the Connected event already carries the port. The
    /// monitor is restarted for every new connection.
    /// </summary>
    private void OnConnectionMade(object? sender, ConnectionMadeEventArgs e)
    {
        PortName = e.PortName;
        _logService?.AddInfo($"Successfully connected to BRATETO on {e.PortName}");
        SetStatus(BratetoConnectionStatus.Connected);

        StartConnectionMonitor();

    }

    /// <summary>
    /// The ConnectionLost notice is raised directly rather than through SetStatus, so Status itself
    /// goes straight to Disconnected and StatusMessage is not touched by that first event. lostPort
    /// is captured because PortName is cleared before the final Disconnected event.
    /// </summary>
    private void OnConnectionLost(object? sender, EventArgs e)
    {
        StopConnectionMonitor();
        var lostPort = PortName;
        PortName = null;
        FirmwareVersion = null;
        FirmwareDate = null;

        ConnectionChanged?.Invoke(this,
            new BratetoConnectionChangedEventArgs(BratetoConnectionStatus.ConnectionLost, lostPort));
        SetStatus(BratetoConnectionStatus.Disconnected);
    }

    /// <summary>
    /// Same cleanup as a lost connection, but without the ConnectionLost notice.
    /// </summary>
    private void OnConnectionAttemptFailed(object? sender, EventArgs e)
    {
        StopConnectionMonitor();

        PortName = null;
        FirmwareVersion = null;
        FirmwareDate = null;
        SetStatus(BratetoConnectionStatus.Disconnected);
    }

    /// <summary>
    /// Re-raises with this service as the sender, so subscribers need no reference to the library
    /// Connection.
    /// </summary>
    private void OnBootLoaderConnectionMade(object? sender, ConnectionMadeEventArgs e)
        => BootLoaderConnectionMade?.Invoke(this, e);

    private void OnSaberDriveDiscovered(object? sender, SaberDriveDiscoveredEventArgs e)
        => SaberDriveDiscovered?.Invoke(this, e);

    /// <summary>
    /// Trace with "3.0.5 31-01-2018 v1.9": the tokens are "3.0.5", "31-01-2018" and "v1.9", so the
    /// version becomes "v1.9" and the date 31 Jan 2018. Without a token starting with 'v', the
    /// whole string is used as the version.
    /// </summary>
    private void OnConfigReceived(object? sender, ConfigReceivedEventArgs e)
    {
        General? cfgData = e.Data;
        if (cfgData?.Version is null)
        {
            return;
        }

        // Extract "vX.Y" token from strings like "3.0.5 31-01-2018 v1.9"
        var v = cfgData.Version.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(t => t.StartsWith('v')) ?? cfgData.Version;
        FirmwareVersion = v;

        // Reset first so a version string with no parsable date clears any earlier date. The first
        // token matching either format wins.
        FirmwareDate = null;
        foreach (var section in cfgData.Version.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (DateTime.TryParseExact(section, "dd-MM-yyyy",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var d) ||
                DateTime.TryParseExact(section, "dd/MM/yyyy",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out d))
            {
                FirmwareDate = d;
                break;
            }
        }

        _logService?.AddInfo($"Firmware version: {v}, date: {FirmwareDate?.ToString("yyyy-MM-dd") ?? "unknown"}");

        // Push version to SdService
        lock (_sync)
        {
            // Read under the lock because Dispose can null _sdService.
            if (_sdService is not null)
                _sdService.FirmwareVersion = v;
        }

        // Raised only after both firmware fields and the SD service hold the new version.
        FirmwareVersionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Establishes the mass storage connection.</summary>
    public void CheckAndSetupMassStorage()
    {
        // Builds the graph first, so this works before any connect. The SD-service call runs while
        // _sync is held.
        EnsureInitialized();
        lock (_sync)
        {
            _sdService?.CheckAndSetupMassStorage();
        }
    }

    /// <summary>
    /// Runs synchronously despite returning a Task. The whole bootloader scan happens on the
    /// caller's thread while _sync is held, so other locked members wait for it. On success this
    /// method leaves Status as it was, sets only PortName and starts no monitor.
    /// </summary>
    public Task<bool> ConnectBootloaderAsync(CancellationToken cancellationToken = default)
    {
        EnsureInitialized();
        SetStatus(BratetoConnectionStatus.Connecting, message:"Scanning for bootloader…");
        _logService?.AddInfo("Scanning COM ports for bootloader response…");

        try
        {
            bool success;
            lock (_sync)
            {
                if (_connection is null)
                {
                    SetStatus(BratetoConnectionStatus.Disconnected, message:"Connection not initialized.");
                    return Task.FromResult(false);
                }

                success = _connection.ConnectBootloader();
            }

            if (!success)
            {
                SetStatus(BratetoConnectionStatus.Disconnected, message:"No bootloader port found.");
                return Task.FromResult(false);
            }

            lock (_sync)
            {
                // PortName comes from the library's open port rather than an event, and is written
                // while _sync is held.
                PortName = _connection?.SaberPort?.PortName;
            }
            _logService?.AddInfo($"Bootloader found on {PortName}.");
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            _logService?.AddInfo($"Bootloader scan failed: {ex.Message}");
            SetStatus(BratetoConnectionStatus.Disconnected, ex, "Bootloader scan failed.");
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Does nothing until the graph exists; it does not build it.
    /// </summary>
    public void SendCommand(string command)
    {
        lock (_sync)
        {
            _commands?.SendCommand(command);
        }
    }

    private void OnBratetoDataSent(object? sender, BrateToDataEventArgs e)
    {
        _logService?.AddTransmit(e.Data);
    }

    private void OnBratetoDataReceived(object? sender, BrateToDataEventArgs e)
    {
        _logService?.AddReceive(e.Data);
    }

    private void OnBratetoDataError(object? sender, BrateToDataEventArgs e)
    {
        // Errors / messages from the serial layer — log as info
        _logService?.AddInfo(e.Data);
    }

    /// <summary>
    /// Converts the library's arguments, taking the percentage from its Percentage() method and
    /// passing the voltage through.
    /// </summary>
    private void OnBatteryLevelReceived(object? sender, BatteryLevelReceivedEventArgs e)
    {
        BatteryLevelReceived?.Invoke(this,
            new BratetoBatteryLevelEventArgs(e.Percentage(), e.Voltage));
    }

    /// <summary>
    /// Only sends the request. The reading arrives later through BatteryLevelReceived, and nothing
    /// is sent when the graph is not built.
    /// </summary>
    public void RequestBattery()
    {
        lock (_sync)
        {
            _commands?.Battery();
        }
    }

    /// <summary>
    /// _commands is copied while _sync is held, then the blocking ReadConfig runs on the thread
    /// pool outside the lock, so other callers are not held up during serial I/O. Returns null when
    /// the graph is not built or no config was read.
    /// </summary>
    public async Task<BratetoVolumeSettings?> ReadVolumesAsync()
    {
        Commands? cmds;
        lock (_sync)
        {
            cmds = _commands;
        }
        if (cmds is null)
        {
            return null;
        }

        var result = await Task.Run(() => cmds.ReadConfig());
        if (result is null)
        {
            return null;
        }

        // Positional mapping: Vol becomes Main, Beep becomes Ui and Menuvol becomes Vocal.
        return new BratetoVolumeSettings(result.Vol, result.Beep, result.Menuvol);
    }

    /// <summary>
    /// Status and StatusMessage are written without _sync. Omitting the message clears the previous
    /// one; OnConnectionMade, for example, leaves StatusMessage null.
    /// </summary>
    private void SetStatus(
        BratetoConnectionStatus status,
        Exception? error = null,
        string? message = null)
    {
        Status = status;
        
        StatusMessage = message;

        ConnectionChanged?.Invoke(
            this,
            new BratetoConnectionChangedEventArgs(
                status: status,
                portName: PortName,
                message: message,
                error: error));
    }

    /// <summary>
    /// Connection handlers are removed before Disconnect, so disconnecting during disposal raises
    /// no status events here. Exceptions from Disconnect and from disposing the port are swallowed,
    /// and Status keeps its last value.
    /// </summary>
    public void Dispose()
    {
        StopConnectionMonitor();

        lock (_sync)
        {
            if (_connection is not null)
            {
                _connection.ConnectionMade -= OnConnectionMade;
                _connection.ConnectionLost -= OnConnectionLost;
                _connection.ConnectionAttemptFailed -= OnConnectionAttemptFailed;
                _connection.BootLoaderConnectionMade -= OnBootLoaderConnectionMade;

                try { _connection.Disconnect(); } catch { }
            }

            if (_sdService is not null)
            {
                _sdService.SaberDriveDiscovered -= OnSaberDriveDiscovered;
            }

            if (_commands is not null)
            {
                _commands.BrateToDataSent -= OnBratetoDataSent;
                _commands.BrateToDataReceived -= OnBratetoDataReceived;
                _commands.BratetoDataError -= OnBratetoDataError;
                _commands.BrateToBatteryLevelReceived -= OnBatteryLevelReceived;
                _commands.BRATETOConfigReceived -= OnConfigReceived;
            }

            // The port is disposed after Disconnect, while _connection is still set.
            try { _connection?.SaberPort?.Dispose(); } catch { }

            _transport = null;
            _commands = null;
            _parser = null;
            _sdService = null;
            _focusApi = null;
            _connection = null;
        }
    }

    /// <summary>
    /// Adapts Commands to IBratetoCommandTransport. Each call goes straight to Commands without taking
    /// _sync.
    /// </summary>
    private sealed class FocusNetCommandTransport : IBratetoCommandTransport
    {
        private readonly Commands _commands;

        public FocusNetCommandTransport(Commands commands)
        {
            _commands = commands;
        }

        public void PowerOn() => _commands.PowerOn();
        public void PowerOff() => _commands.PowerOff();
        public void Clash() => _commands.Clash();
        public void Stab() => _commands.Stab();
        public void Swing() => _commands.Swing();
        public void Spin() => _commands.Spin();
        public void Slash() => _commands.Slash();
        public void Blaster() => _commands.Blaster();
        /// <summary>
        /// Force maps to the library's ForceX command.
        /// </summary>
        public void Force() => _commands.ForceX();
        public void ForceClash() => _commands.ForceClash();
        public Task StartUsbAsync() => _commands.StartUsb();
        public Task EndUsbAsync() => _commands.EndUsb();
        public void StartMassStorage() => _commands.MassStorage();
        public void SaveConfig() => _commands.SaveConfig();
        public void SaveFontConfig() => _commands.SaveFontConfig();
        public void SavePrefs() => _commands.SavePrefs();
        public void SendRaw(string command) => _commands.SendCommand(command);

        /// <summary>
        /// Any type other than Main or Ui, including an undefined enum value, is sent as Vocal.
        /// </summary>
        public void SetVolume(BratetoVolumeType type, int value)
        {
            var commandType = type switch
            {
                BratetoVolumeType.Main => Commands.VolumeTypes.Main,
                BratetoVolumeType.Ui => Commands.VolumeTypes.Ui,
                _ => Commands.VolumeTypes.Vocal,
            };

            _commands.SetVolume(commandType, value);
        }

        public void SetMute(bool muted)
        {
            if (muted)
            {
                _commands.Mute();
            }
            else
            {
                _commands.Unmute();
            }
        }

        public void SetLockup(bool active)
        {
            if (active)
            {
                _commands.StartLockup();
            }
            else
            {
                _commands.EndLockup();
            }
        }

        public void SetDrag(bool active)
        {
            if (active)
            {
                _commands.StartDrag();
            }
            else
            {
                _commands.EndDrag();
            }
        }

        /// <summary>
        /// A null track number is sent to StartTrack as -1.
        /// </summary>
        public void StartTrack(int? trackNo)
        {
            if (trackNo is int value)
            {
                _commands.StartTrack(value);
            }
            else
            {
                _commands.StartTrack(-1);
            }
        }

        public void StopTrack() => _commands.Stoptrack();
        /// <summary>
        /// Sent as a raw command string rather than through a dedicated Commands method.
        /// </summary>
        public void PauseTrack() => _commands.SendCommand("w-pausetrack");
        public void SelectFont(int index) => _commands.SelectFont(index);
        /// <summary>
        /// With a number, the command carries it: track 5 sends "w-ltrack=5". With null, it sends
        /// bare "w-ltrack".
        /// </summary>
        public void PlayLocalTrack(int? trackNo)
        {
            if (trackNo is int value)
            {
                _commands.SendCommand($"w-ltrack={value}");
            }
            else
            {
                _commands.SendCommand("w-ltrack");
            }
        }

        /// <summary>
        /// Same pattern as PlayLocalTrack: track 2 sends "w-itrack=2", and null sends "w-itrack".
        /// </summary>
        public void PlayISaberTrack(int? trackNo)
        {
            if (trackNo is int value)
            {
                _commands.SendCommand($"w-itrack={value}");
            }
            else
            {
                _commands.SendCommand("w-itrack");
            }
        }

        /// <summary>
        /// mode is formatted into the command without a range check.
        /// </summary>
        public void SetShuffle(int mode)
        {
            _commands.SendCommand($"shuffle={mode}");
        }
        
    }

    /// <summary>
    /// Any previous loop is stopped first, so at most one monitor runs. The nested lock in
    /// StopConnectionMonitor re-enters safely because C# locks are reentrant. The token is captured
    /// before Task.Run, so the loop watches its own source even after the fields are replaced.
    /// </summary>
    private void StartConnectionMonitor()
    {
        lock (_sync)
        {
            StopConnectionMonitor();

            var cts = new CancellationTokenSource();
            var token = cts.Token;
            _monitorCts = cts;
            _monitorTask = Task.Run(() => MonitorConnectionAsync(token));
        }
    }

    /// <summary>
    /// Cancelling wakes a pending WaitForNextTickAsync with OperationCanceledException. The task is
    /// not awaited, so a tick already past its wait can still finish its check.
    /// </summary>
    private void StopConnectionMonitor()
    {
        lock (_sync)
        {
            _monitorCts?.Cancel();
            _monitorCts?.Dispose();
            _monitorCts = null;
            _monitorTask = null;
        }
    }

    /// <summary>
    /// Every 2 s the link counts as lost when SaberPort is null or closed, or when PortName is
    /// missing from the system port list. The comparison is case-insensitive, so "com4" matches
    /// "COM4". When PortName is null, only the open check applies.
    /// </summary>
    private async Task MonitorConnectionAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));

        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                bool shouldRaiseLost = false;

                lock (_sync)
                {
                    var port = _connection?.SaberPort;
                    if (port is null || !port.IsOpen)
                    {
                        shouldRaiseLost = true;
                    }
                    else
                    {
                        var activeName = PortName;
                        if (activeName is not null && !SerialPortStream.GetPortNames().Contains(activeName, StringComparer.OrdinalIgnoreCase))
                        {
                            shouldRaiseLost = true;
                        }
                    }
                }

                if (shouldRaiseLost)
                {
                    _logService?.AddInfo("Connection monitor: serial port lost. Disconnected...");
                    var lostPort = PortName;
                    // Status briefly holds ConnectionLost with a message such as "Connection to
                    // COM4 was lost.". PortName is cleared before the second call, so the
                    // Disconnected event carries no port.
                    SetStatus(
                        BratetoConnectionStatus.ConnectionLost,
                        message: $"Connection to {lostPort} was lost.");
                    PortName = null;
                    SetStatus(BratetoConnectionStatus.Disconnected);
                    // Ends the loop after one loss report. _monitorCts stays set until the next
                    // stop or start clears it.
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Expected when monitor is canceled during disconnect/reconnect.
        }
    }
}

/// <summary>
/// Filled by ReadVolumesAsync from the config's Vol, Beep and Menuvol values, in that order.
/// </summary>
public sealed record BratetoVolumeSettings(int Main, int Ui, int Vocal);
