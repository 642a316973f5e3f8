// Stand-in for the models of ZalmeVan.FocusNet, the maker's device library (not served).
namespace ZalmeVan.FocusNet.Models;

public class BratetoProperty
{
    public string Name { get; set; } = string.Empty;
    public string? Value { get; set; }
}

/// <summary>The name=value settings of one config file on the card.</summary>
public class CrystalConfig
{
    public List<BratetoProperty> BratetoProperties { get; set; } = new();

    public string? Get(string name) =>
        BratetoProperties.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))?.Value;
}

public class SoundFont
{
    public int Index { get; set; }
    public int VisibleIndex { get; set; }
    public string Name { get; set; } = string.Empty;
    public string FolderPath { get; set; } = string.Empty;
    public bool Selected { get; set; }
    public int LocalTrackCount { get; set; }
    public CrystalConfig CrystalConfig { get; set; } = new();
    public BladeProfile? BladeProfile { get; set; }
    public ColorProfile? ColorProfile { get; set; }
}

public class BladeProfile
{
    public int Index { get; set; }
    public int VisibleIndex { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool Selected { get; set; }
    public CrystalConfig CrystalConfig { get; set; } = new();
    public List<SoundFont> Fonts { get; set; } = new();
}

public class ColorProfile
{
    public int Index { get; set; }
    public int VisibleIndex { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool Selected { get; set; }
    public RgbColor Color { get; set; } = new();
    public RgbColor FColor { get; set; } = new();
    public RgbColor LColor { get; set; } = new();
    public RgbColor BColor { get; set; } = new();
    public RgbColor XColor { get; set; } = new();
    public RgbColor EColor { get; set; } = new();
    public RgbColor KColor { get; set; } = new();
    public RgbColor TColor { get; set; } = new();
    public RgbColor DColor { get; set; } = new();
    public string MColor { get; set; } = "0000";
    public string Tridentm { get; set; } = "0000";
}

/// <summary>A colour in the board's scale, 0 to BoardMax per channel.</summary>
public class RgbColor
{
    public const int BoardMax = 1023;

    public int R { get; set; }
    public int G { get; set; }
    public int B { get; set; }
    public int W { get; set; }

    public static int ConvertToRgbScale(int value) =>
        (int)Math.Round(Math.Clamp(value, 0, BoardMax) * 255.0 / BoardMax);

    public static int ConvertToBRATETOScale(int value) =>
        (int)Math.Round(Math.Clamp(value, 0, 255) * BoardMax / 255.0);
}

public class General
{
    public string? Version { get; set; }
    public int Vol { get; set; }
    public int Beep { get; set; }
    public int Menuvol { get; set; }
}

public class GraFxConfig
{
    public int Index { get; set; }
    public string Name { get; set; } = string.Empty;
    public List<GraFxBitmap> BitmapImages { get; set; } = new();
    public List<GraFxStage> Stages { get; set; } = new();
}

public class GraFxBitmap
{
    public string Name { get; set; } = string.Empty;
    public BitmapImage? BitmapImage { get; set; }
    /// <summary>Row number to the row's colours as "#rrggbb".</summary>
    public Dictionary<int, List<string>> PixelLines { get; set; } = new();
}

public class BitmapImage
{
    public int Width { get; set; }
    public int Height { get; set; }
}

public class GraFxStage
{
    public string Name { get; set; } = string.Empty;
    public int Delay { get; set; }
    public int Many { get; set; }
}
