// Stand-in for ZalmeVan.FocusNet.Connection (the maker's device library, not served).
using System.Diagnostics;
using RJCP.IO.Ports;
using ZalmeVan.FocusNet.CustomEventArgs;

namespace ZalmeVan.FocusNet;

public class Connection
{
    public const string SaberHello = "BRATETO saber";
    public const string BootloaderHello = "BRATETO bootloader";
    private const int HelloTimeoutMs = 500;

    // The constructor's port is only a template; each scanned port gets its own instance.
    public Connection(SerialPortStream serialPort)
    {
    }

    public SerialPortStream? SaberPort { get; private set; }

    public event EventHandler<ConnectionMadeEventArgs>? ConnectionMade;
    public event EventHandler<ConnectionMadeEventArgs>? BootLoaderConnectionMade;
    public event EventHandler? ConnectionLost;
    public event EventHandler? ConnectionAttemptFailed;
    // The probe's lines; Commands raises them as its own data events.
    public event EventHandler<BrateToDataEventArgs>? ProbeSent;
    public event EventHandler<BrateToDataEventArgs>? ProbeReceived;

    public bool Connect(bool reverseSearch)
    {
        var port = Scan(SaberHello, reverseSearch);
        if (port is null)
        {
            ConnectionAttemptFailed?.Invoke(this, EventArgs.Empty);
            return false;
        }
        ConnectionMade?.Invoke(this, new ConnectionMadeEventArgs(port.PortName));
        return true;
    }

    public bool ConnectBootloader()
    {
        var port = Scan(BootloaderHello, reverseSearch: true);
        if (port is null)
        {
            ConnectionAttemptFailed?.Invoke(this, EventArgs.Empty);
            return false;
        }
        BootLoaderConnectionMade?.Invoke(this, new ConnectionMadeEventArgs(port.PortName));
        return true;
    }

    public void Disconnect()
    {
        var port = SaberPort;
        if (port is null)
            return;
        SaberPort = null;
        Release(port);
        ConnectionLost?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Asks every port "hello?" and keeps the first that answers with the expected line.</summary>
    private SerialPortStream? Scan(string expected, bool reverseSearch)
    {
        // A port left over from a lost link is dropped quietly before scanning.
        if (SaberPort is { } stale)
        {
            SaberPort = null;
            Release(stale);
        }

        var names = SerialPortStream.GetPortNames();
        var ordered = reverseSearch ? names.OrderBy(n => n) : names.OrderByDescending(n => n);
        foreach (var name in ordered)
        {
            var port = new SerialPortStream { PortName = name };
            if (Answers(port, expected))
            {
                SaberPort = port;
                return port;
            }
            Release(port);
        }
        return null;
    }

    private bool Answers(SerialPortStream port, string expected)
    {
        try
        {
            port.Open();
            port.WriteLine("hello?");
            ProbeSent?.Invoke(this, new BrateToDataEventArgs($"hello? ({port.PortName})"));
            var clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < HelloTimeoutMs)
            {
                port.ReadTimeout = (int)Math.Max(1, HelloTimeoutMs - clock.ElapsedMilliseconds);
                var line = port.ReadLine().Trim();
                ProbeReceived?.Invoke(this, new BrateToDataEventArgs(line));
                if (line == expected)
                    return true;
            }
        }
        catch (Exception)
        {
            // Ports that cannot be opened, written or that stay silent are skipped.
        }
        return false;
    }

    private static void Release(SerialPortStream port)
    {
        try { port.Dispose(); } catch { }
    }
}
