// Part of the ZalmeVan.FocusNet stand-in (the maker's device library, not served): reads the saber card's ini and BMP files.
using System.Buffers.Binary;
using ZalmeVan.FocusNet.Models;

namespace ZalmeVan.FocusNet.SdCard;

internal static class CardFiles
{
    /// <summary>The name=value lines of a file without sections; a missing file gives an empty config.</summary>
    public static CrystalConfig ReadFlat(string path)
    {
        var config = new CrystalConfig();
        if (File.Exists(path))
            config.BratetoProperties = ReadSections(path).SelectMany(s => s.Properties).ToList();
        return config;
    }

    /// <summary>The [section] blocks of an ini file in file order; lines before the first section go to "".</summary>
    public static List<(string Name, List<BratetoProperty> Properties)> ReadSections(string path)
    {
        var sections = new List<(string Name, List<BratetoProperty> Properties)>();
        if (!File.Exists(path))
            return sections;

        var current = (Name: string.Empty, Properties: new List<BratetoProperty>());
        sections.Add(current);
        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('#'))
                continue;
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                current = (line[1..^1].Trim(), new List<BratetoProperty>());
                sections.Add(current);
                continue;
            }
            var pair = line.Split('=', 2);
            if (pair.Length == 2)
                current.Properties.Add(new BratetoProperty { Name = pair[0].Trim(), Value = pair[1].Trim() });
        }
        return sections.Where(s => s.Name.Length > 0 || s.Properties.Count > 0).ToList();
    }

    /// <summary>Folders named "N-Name" in number order, as (N, Name, path).</summary>
    public static List<(int Number, string Name, string Path)> NumberedFolders(string parent)
    {
        if (!Directory.Exists(parent))
            return new();
        return Directory.GetDirectories(parent)
            .Select(path => (Path: path, Parts: System.IO.Path.GetFileName(path).Split('-', 2)))
            .Where(f => f.Parts.Length == 2 && f.Parts[1].Length > 0 && int.TryParse(f.Parts[0], out _))
            .Select(f => (Number: int.Parse(f.Parts[0]), Name: f.Parts[1], f.Path))
            .OrderBy(f => f.Number)
            .ToList();
    }

    /// <summary>Files in a folder, ignoring dotfiles; a missing folder has none.</summary>
    public static int CountFiles(string folder) =>
        Directory.Exists(folder) ? Directory.GetFiles(folder).Count(f => !Path.GetFileName(f).StartsWith('.')) : 0;

    /// <summary>"r,g,b,w" in the board's scale; missing parts are 0.</summary>
    public static RgbColor ParseColor(string? value)
    {
        var parts = (value ?? string.Empty).Split(',').Select(p => int.TryParse(p.Trim(), out var n) ? n : 0).ToArray();
        int At(int i) => i < parts.Length ? parts[i] : 0;
        return new RgbColor { R = At(0), G = At(1), B = At(2), W = At(3) };
    }

    /// <summary>
    /// Reads an uncompressed 24-bit BMP: rows are stored bottom-up (unless the height is negative),
    /// each padded to 4 bytes, pixels as blue, green, red. Other formats keep only the size.
    /// </summary>
    public static GraFxBitmap ReadBitmap(string path)
    {
        var bitmap = new GraFxBitmap { Name = Path.GetFileName(path) };
        var bytes = File.ReadAllBytes(path);
        if (bytes.Length < 54 || bytes[0] != 'B' || bytes[1] != 'M')
            return bitmap;

        var data = bytes.AsSpan();
        int offset = BinaryPrimitives.ReadInt32LittleEndian(data[10..]);
        int width = BinaryPrimitives.ReadInt32LittleEndian(data[18..]);
        int height = BinaryPrimitives.ReadInt32LittleEndian(data[22..]);
        int bitsPerPixel = BinaryPrimitives.ReadUInt16LittleEndian(data[28..]);
        int compression = BinaryPrimitives.ReadInt32LittleEndian(data[30..]);
        bool topDown = height < 0;
        height = Math.Abs(height);
        bitmap.BitmapImage = new BitmapImage { Width = width, Height = height };
        if (bitsPerPixel != 24 || compression != 0)
            return bitmap;

        int stride = (width * 3 + 3) & ~3;
        for (int row = 0; row < height; row++)
        {
            int start = offset + (topDown ? row : height - 1 - row) * stride;
            if (start + width * 3 > bytes.Length)
                break;
            var colours = new List<string>(width);
            for (int x = 0; x < width; x++)
            {
                int p = start + x * 3;
                colours.Add($"#{bytes[p + 2]:x2}{bytes[p + 1]:x2}{bytes[p]:x2}");
            }
            bitmap.PixelLines[row] = colours;
        }
        return bitmap;
    }
}
