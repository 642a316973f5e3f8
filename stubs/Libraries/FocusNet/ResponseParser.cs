// Stand-in for ZalmeVan.FocusNet.ResponseParser (the maker's device library, not served).
using System.Globalization;
using ZalmeVan.FocusNet.Models;

namespace ZalmeVan.FocusNet;

/// <summary>Recognises the saber's data replies: battery=…, config=… and drive=… lines.</summary>
public class ResponseParser
{
    public bool TryParseBattery(string line, out double voltage)
    {
        voltage = 0;
        return line.StartsWith("battery=", StringComparison.Ordinal)
            && double.TryParse(line["battery=".Length..], NumberStyles.Float, CultureInfo.InvariantCulture, out voltage);
    }

    /// <summary>config=&lt;version&gt;;vol=&lt;v&gt;;beep=&lt;b&gt;;menuvol=&lt;m&gt;</summary>
    public bool TryParseConfig(string line, out General? config)
    {
        config = null;
        if (!line.StartsWith("config=", StringComparison.Ordinal))
            return false;

        var parts = line["config=".Length..].Split(';');
        var result = new General { Version = parts[0].Trim() };
        foreach (var part in parts.Skip(1))
        {
            var pair = part.Split('=', 2);
            if (pair.Length != 2 || !int.TryParse(pair[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                continue;
            switch (pair[0].Trim())
            {
                case "vol": result.Vol = value; break;
                case "beep": result.Beep = value; break;
                case "menuvol": result.Menuvol = value; break;
            }
        }
        config = result;
        return true;
    }

    public bool TryParseDrive(string line, out string drive)
    {
        drive = string.Empty;
        if (!line.StartsWith("drive=", StringComparison.Ordinal))
            return false;
        drive = line["drive=".Length..].Trim();
        return drive.Length > 0;
    }
}
