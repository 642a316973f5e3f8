// Stand-in for the event args of ZalmeVan.FocusNet, the maker's device library (not served).
using ZalmeVan.FocusNet.Models;

namespace ZalmeVan.FocusNet.CustomEventArgs;

public class ConnectionMadeEventArgs(string portName) : EventArgs
{
    public string PortName { get; } = portName;
}

public class BrateToDataEventArgs(string data) : EventArgs
{
    public string Data { get; } = data;
}

public class BatteryLevelReceivedEventArgs(double voltage) : EventArgs
{
    public double Voltage { get; } = voltage;

    /// <summary>Charge from the cell voltage, linear between 3.2 V (0 %) and 4.2 V (100 %).</summary>
    public int Percentage() => (int)Math.Round(Math.Clamp(Voltage - 3.2, 0, 1) * 100);
}

public class ConfigReceivedEventArgs(General data) : EventArgs
{
    public General Data { get; } = data;
}

public class SaberDriveDiscoveredEventArgs(string data) : EventArgs
{
    public string Data { get; } = data;
}

public class RootConfigDiscoveredEventArgs(CrystalConfig configuration) : EventArgs
{
    public CrystalConfig Configuration { get; } = configuration;
}

public class GraFxDiscoveredEventArgs(GraFxConfig config) : EventArgs
{
    public GraFxConfig config { get; } = config;
}

public class ImportActivityChangedEventArgs(string activity) : EventArgs
{
    public string Activity { get; } = activity;
}
