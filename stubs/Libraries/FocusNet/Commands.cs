// Stand-in for ZalmeVan.FocusNet.Commands (the maker's device library, not served).
using RJCP.IO.Ports;
using ZalmeVan.FocusNet.CustomEventArgs;
using ZalmeVan.FocusNet.Models;

namespace ZalmeVan.FocusNet;

public class Commands
{
    public enum VolumeTypes { Main, Ui, Vocal }

    private const int ReaderTimeoutMs = 500;
    private const int ConfigTimeoutMs = 2000;
    private readonly object _writeLock = new();

    public Commands(ResponseParser parser, Connection connection)
    {
        Parser = parser;
        Connection = connection;
        connection.ConnectionMade += (_, _) => StartReader();
        connection.BootLoaderConnectionMade += (_, _) => StartReader();
        connection.ProbeSent += (_, e) => BrateToDataSent?.Invoke(this, e);
        connection.ProbeReceived += (_, e) => BrateToDataReceived?.Invoke(this, e);
    }

    public ResponseParser Parser { get; }
    public Connection Connection { get; }

    public event EventHandler<BrateToDataEventArgs>? BrateToDataSent;
    public event EventHandler<BrateToDataEventArgs>? BrateToDataReceived;
    public event EventHandler<BrateToDataEventArgs>? BratetoDataError;
    public event EventHandler<BatteryLevelReceivedEventArgs>? BrateToBatteryLevelReceived;
    public event EventHandler<ConfigReceivedEventArgs>? BRATETOConfigReceived;

    public void SendCommand(string command) => Send(command);

    /// <summary>Sends "config?" and waits up to 2 s for the config reply.</summary>
    public General? ReadConfig()
    {
        var reply = new TaskCompletionSource<General>(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<ConfigReceivedEventArgs> handler = (_, e) => reply.TrySetResult(e.Data);
        BRATETOConfigReceived += handler;
        try
        {
            if (!Send("config?") || !reply.Task.Wait(ConfigTimeoutMs))
                return null;
            return reply.Task.Result;
        }
        finally
        {
            BRATETOConfigReceived -= handler;
        }
    }

    public void Battery() => Send("battery?");
    public void PowerOn() => Send("poweron");
    public void PowerOff() => Send("poweroff");
    public void Clash() => Send("clash");
    public void Stab() => Send("stab");
    public void Swing() => Send("swing");
    public void Spin() => Send("spin");
    public void Slash() => Send("slash");
    public void Blaster() => Send("blaster");
    public void ForceX() => Send("force");
    public void ForceClash() => Send("forceclash");

    public Task StartUsb()
    {
        Send("usbstart");
        return Task.CompletedTask;
    }

    public Task EndUsb()
    {
        Send("usbend");
        return Task.CompletedTask;
    }

    public void MassStorage() => Send("massstorage");
    public void SaveConfig() => Send("saveconfig");
    public void SaveFontConfig() => Send("savefontconfig");
    public void SavePrefs() => Send("saveprefs");

    public void SetVolume(VolumeTypes type, int value) => Send(type switch
    {
        VolumeTypes.Main => $"vol={value}",
        VolumeTypes.Ui => $"beep={value}",
        _ => $"menuvol={value}",
    });

    public void Mute() => Send("mute");
    public void Unmute() => Send("unmute");
    public void StartLockup() => Send("lockupon");
    public void EndLockup() => Send("lockupoff");
    public void StartDrag() => Send("dragon");
    public void EndDrag() => Send("dragoff");
    public void StartTrack(int trackNo) => Send(trackNo < 0 ? "w-track" : $"w-track={trackNo}");
    public void Stoptrack() => Send("w-stoptrack");
    public void SelectFont(int index) => Send($"selectfont={index}");

    private bool Send(string command)
    {
        var port = Connection.SaberPort;
        if (port is null || !port.IsOpen)
        {
            BratetoDataError?.Invoke(this, new BrateToDataEventArgs($"Not connected: {command}"));
            return false;
        }

        // Raised before the write, so that the line is logged ahead of its reply.
        BrateToDataSent?.Invoke(this, new BrateToDataEventArgs(command));
        try
        {
            lock (_writeLock)
                port.WriteLine(command);
        }
        catch (Exception ex)
        {
            BratetoDataError?.Invoke(this, new BrateToDataEventArgs($"Send failed: {command}: {ex.Message}"));
            return false;
        }
        return true;
    }

    private void StartReader()
    {
        if (Connection.SaberPort is not { } port)
            return;
        var thread = new Thread(() => ReadLoop(port)) { IsBackground = true, Name = "FocusNet reader " + port.PortName };
        thread.Start();
    }

    /// <summary>Reads reply lines until the port closes; a read error on the current port is reported once.</summary>
    private void ReadLoop(SerialPortStream port)
    {
        port.ReadTimeout = ReaderTimeoutMs;
        while (port.IsOpen && ReferenceEquals(port, Connection.SaberPort))
        {
            string line;
            try
            {
                line = port.ReadLine().Trim();
            }
            catch (TimeoutException)
            {
                continue;
            }
            catch (Exception ex)
            {
                if (port.IsOpen && ReferenceEquals(port, Connection.SaberPort))
                {
                    // The link is broken (e.g. the device went away): closing it now lets later
                    // sends fail at once and lets a watcher see the port closed.
                    try { port.Close(); } catch { }
                    BratetoDataError?.Invoke(this, new BrateToDataEventArgs($"Read failed on {port.PortName}: {ex.Message}"));
                }
                return;
            }

            if (line.Length == 0)
                continue;
            try
            {
                Dispatch(line);
            }
            catch (Exception ex)
            {
                // A failing subscriber must not end the reader.
                BratetoDataError?.Invoke(this, new BrateToDataEventArgs($"Handling \"{line}\" failed: {ex.Message}"));
            }
        }
    }

    private void Dispatch(string line)
    {
        BrateToDataReceived?.Invoke(this, new BrateToDataEventArgs(line));
        if (Parser.TryParseBattery(line, out var voltage))
            BrateToBatteryLevelReceived?.Invoke(this, new BatteryLevelReceivedEventArgs(voltage));
        else if (Parser.TryParseConfig(line, out var config))
            BRATETOConfigReceived?.Invoke(this, new ConfigReceivedEventArgs(config!));
    }
}
