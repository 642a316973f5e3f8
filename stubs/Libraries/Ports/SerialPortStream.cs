// Stand-in for RJCP.IO.Ports.SerialPortStream (RJCP.SerialPortStream is not served): hands on to
// System.IO.Ports. GetPortNames adds the paths in SERIAL_PORTS (separated by ';') that exist.
using System.IO.Ports;
using System.Text;

namespace RJCP.IO.Ports;

public class SerialPortStream : IDisposable
{
    private SerialPort? _port;

    public string PortName { get; set; } = string.Empty;
    public int ReadTimeout { get; set; } = 1000;
    public int WriteTimeout { get; set; } = 1000;
    public bool IsOpen => _port?.IsOpen ?? false;

    public static string[] GetPortNames()
    {
        var extra = (Environment.GetEnvironmentVariable("SERIAL_PORTS") ?? string.Empty)
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(File.Exists);
        return SerialPort.GetPortNames().Concat(extra).Distinct().ToArray();
    }

    public void Open()
    {
        _port = new SerialPort(PortName, 115200) { NewLine = "\n", ReadTimeout = ReadTimeout, WriteTimeout = WriteTimeout, Encoding = Encoding.UTF8 };
        _port.Open();
    }

    public void WriteLine(string line) => Port.WriteLine(line);

    public string ReadLine()
    {
        var port = Port;
        port.ReadTimeout = ReadTimeout;
        return port.ReadLine().TrimEnd('\r');
    }

    public void Close()
    {
        if (_port is { } port)
            Bounded(port.Close);
    }

    public void Dispose()
    {
        if (_port is { } port)
            Bounded(port.Dispose);
        _port = null;
    }

    // Closing a hung-up port that still holds a timed-out write can block for good; give it a second.
    private static void Bounded(Action close) => Task.Run(close).Wait(1000);

    private SerialPort Port => _port ?? throw new InvalidOperationException($"Port {PortName} is not open.");
}
