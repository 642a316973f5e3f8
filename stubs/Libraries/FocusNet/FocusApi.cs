// Stand-in for ZalmeVan.FocusNet.FocusApi (the maker's device library, not served).
using ZalmeVan.FocusNet.CustomEventArgs;
using ZalmeVan.FocusNet.Models;
using ZalmeVan.FocusNet.SdCard;

namespace ZalmeVan.FocusNet;

public class FocusApi
{
    public enum ReadSaberStatus { SF_SUCCESS, SF_ERROR_NO_CONNECTION, SF_ERROR_READING_CONFIG, SF_ERROR_NO_SD_CARD, SF_ERROR_WRITING_DATA }

    private readonly Commands _commands;

    public FocusApi(Commands commands, SdService sdService)
    {
        _commands = commands;
        SdService = sdService;
    }

    public SdService SdService { get; }
    public List<SoundFont> SoundFonts { get; } = new();
    public List<BladeProfile> BladeProfiles { get; } = new();
    public List<ColorProfile> ColorProfiles { get; } = new();
    public CrystalConfig? MainConfig { get; private set; }
    public int ISaberTrackCount { get; private set; }

    public event EventHandler<ImportActivityChangedEventArgs>? ImportActivityChanged;

    /// <summary>
    /// Reads the saber's config over the serial link and its card's files. Each step's name is
    /// reported once the step is done, and a blank activity ends the read.
    /// </summary>
    public ReadSaberStatus ReadSaberData(string? firmwareVersion)
    {
        Clear();
        ReadSaberStatus status;
        try
        {
            status = Read(firmwareVersion);
        }
        catch (Exception)
        {
            status = ReadSaberStatus.SF_ERROR_NO_SD_CARD;
        }
        if (status != ReadSaberStatus.SF_SUCCESS)
            Clear();
        Report(string.Empty);
        return status;
    }

    private ReadSaberStatus Read(string? firmwareVersion)
    {
        if (_commands.Connection.SaberPort is not { IsOpen: true })
            return ReadSaberStatus.SF_ERROR_NO_CONNECTION;
        Report("Connecting");
        Report("Link ID"); // the serial link carries no ID
        Report("Check backup path"); // no backups are kept

        if (_commands.ReadConfig() is null)
            return ReadSaberStatus.SF_ERROR_READING_CONFIG;
        Report("ReadConfig");

        SdService.CheckAndSetupMassStorage();
        var drive = SdService.SaberDrive;
        if (drive is null)
            return ReadSaberStatus.SF_ERROR_NO_SD_CARD;
        Report("CheckAndSetupMassStorage");
        Report("RESTORE BACKUPS IF REQUESTED"); // nothing to restore

        var configPath = Path.Combine(drive, "config.ini");
        if (!Directory.Exists(drive) || !File.Exists(configPath))
            return ReadSaberStatus.SF_ERROR_NO_SD_CARD;
        Report("Checking sd-health");

        SdService.FirmwareVersion ??= firmwareVersion;
        Report("reading firmware version config");

        MainConfig = CardFiles.ReadFlat(configPath);
        SdService.OnRootConfigDiscovered(MainConfig);
        Report("ReadMainConfig");

        ReadBladeProfiles(Path.Combine(drive, "blades.ini"));
        Report("ReadBladeProfiles");
        ReadColorProfiles(Path.Combine(drive, "colors.ini"));
        Report("ReadColorProfiles");
        ReadFonts(drive);
        Report("ReadFonts");

        var folders = CardFiles.NumberedFolders(Path.Combine(drive, "grafx"));
        for (int i = 0; i < folders.Count; i++)
        {
            var config = ReadGraFx(folders[i].Number, folders[i].Path);
            SdService.OnGraFxDiscovered(config);
            Report($"ReadGraFx {i + 1}/{folders.Count}");
        }
        Report("ReadGraFx");
        return ReadSaberStatus.SF_SUCCESS;
    }

    private void ReadBladeProfiles(string path)
    {
        foreach (var (name, properties) in CardFiles.ReadSections(path))
        {
            if (!int.TryParse(name, out var number))
                continue;
            var config = new CrystalConfig { BratetoProperties = properties };
            BladeProfiles.Add(new BladeProfile
            {
                Index = number - 1,
                VisibleIndex = number,
                Name = config.Get("name") ?? string.Empty,
                CrystalConfig = config,
            });
        }
        BladeProfiles.Sort((a, b) => a.Index.CompareTo(b.Index));
    }

    private void ReadColorProfiles(string path)
    {
        foreach (var (name, properties) in CardFiles.ReadSections(path))
        {
            if (!int.TryParse(name, out var number))
                continue;
            var c = new CrystalConfig { BratetoProperties = properties };
            ColorProfiles.Add(new ColorProfile
            {
                Index = number - 1,
                VisibleIndex = number,
                Name = c.Get("cname") ?? string.Empty,
                Color = CardFiles.ParseColor(c.Get("color")),
                FColor = CardFiles.ParseColor(c.Get("fcolor")),
                LColor = CardFiles.ParseColor(c.Get("lcolor")),
                BColor = CardFiles.ParseColor(c.Get("bcolor")),
                XColor = CardFiles.ParseColor(c.Get("xcolor")),
                EColor = CardFiles.ParseColor(c.Get("ecolor")),
                KColor = CardFiles.ParseColor(c.Get("kcolor")),
                TColor = CardFiles.ParseColor(c.Get("tcolor")),
                DColor = CardFiles.ParseColor(c.Get("dcolor")),
                MColor = c.Get("mcolor") ?? "0000",
                Tridentm = c.Get("tridentm") ?? "0000",
            });
        }
        ColorProfiles.Sort((a, b) => a.Index.CompareTo(b.Index));
    }

    private void ReadFonts(string drive)
    {
        var folders = CardFiles.NumberedFolders(drive);
        for (int i = 0; i < folders.Count; i++)
        {
            var (number, name, path) = folders[i];
            var config = CardFiles.ReadFlat(Path.Combine(path, "font.ini"));
            var font = new SoundFont
            {
                Index = i,
                VisibleIndex = number,
                Name = name,
                FolderPath = path,
                LocalTrackCount = CardFiles.CountFiles(Path.Combine(path, "tracks")),
                CrystalConfig = config,
                BladeProfile = BladeProfiles.FirstOrDefault(b => b.VisibleIndex == Number(config.Get("bladeprofile"))),
                ColorProfile = ColorProfiles.FirstOrDefault(c => c.VisibleIndex == Number(config.Get("colorprofile"))),
            };
            font.BladeProfile?.Fonts.Add(font);
            SoundFonts.Add(font);
        }
        ISaberTrackCount = CardFiles.CountFiles(Path.Combine(drive, "isaber"));
    }

    private static GraFxConfig ReadGraFx(int number, string folder)
    {
        return new GraFxConfig
        {
            // The folder's number, as style_grafx settings name it.
            Index = number,
            Name = Path.GetFileName(folder),
            BitmapImages = Directory.GetFiles(folder, "*.bmp")
                .Order(StringComparer.Ordinal)
                .Select(CardFiles.ReadBitmap)
                .ToList(),
            Stages = CardFiles.ReadSections(Path.Combine(folder, "grafx.ini"))
                .Where(s => s.Name.Length > 0)
                .Select(s => new GraFxStage
                {
                    Name = s.Name,
                    Delay = Number(Get(s.Properties, "delay")) ?? 0,
                    Many = Number(Get(s.Properties, "many")) ?? 0,
                })
                .ToList(),
        };
    }

    private static int? Number(string? value) => int.TryParse(value, out var n) ? n : null;

    private static string? Get(List<BratetoProperty> properties, string name) =>
        new CrystalConfig { BratetoProperties = properties }.Get(name);

    private void Clear()
    {
        SoundFonts.Clear();
        BladeProfiles.Clear();
        ColorProfiles.Clear();
        MainConfig = null;
        ISaberTrackCount = 0;
    }

    private void Report(string activity) =>
        ImportActivityChanged?.Invoke(this, new ImportActivityChangedEventArgs(activity));
}
