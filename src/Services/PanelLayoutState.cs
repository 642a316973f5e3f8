/*
 * Holds the shell's layout in one place: panel sizes and visibility flags, plus the centre tool
 * views. Each setter goes through Set, so Changed fires only after the new value is stored. The
 * event carries no data, so listeners re-read the properties.
 */
namespace ZalmeVan.MauiConfigurator.Services;

/// <summary>
/// Sizes and visibility of the shell's panels and centre tool views. Every setter raises Changed.
/// </summary>
public sealed class PanelLayoutState
{
    public event EventHandler? Changed;

    /// <summary>
    /// These are the starting sizes in pixels; each lies inside its setter's clamp range.
    /// </summary>
    public double LeftWidthPx { get; private set; } = 300;
    public double RightWidthPx { get; private set; } = 280;
    public double BottomHeightPx { get; private set; } = 220;

    public bool LeftVisible { get; private set; } = true;
    public bool RightVisible { get; private set; } = true;
    public bool BottomVisible { get; private set; } = true;

    public bool MusicPlayerVisible { get; private set; }
    public bool GraFxPreviewerVisible { get; private set; }
    public bool BladeStyleLibraryVisible { get; private set; }

    /// <summary>
    /// Widths are clamped to 180 to 700 px, so 900 becomes 700 and 100 becomes 180.
    /// </summary>
    public void SetLeftWidth(double px) => Set(() => LeftWidthPx = Math.Clamp(px, 180, 700));
    public void SetRightWidth(double px) => Set(() => RightWidthPx = Math.Clamp(px, 180, 700));
    /// <summary>
    /// The bottom panel's lower limit is 80 px rather than 180.
    /// </summary>
    public void SetBottomHeight(double px) => Set(() => BottomHeightPx = Math.Clamp(px, 80, 700));

    public void SetLeftVisible(bool visible) => Set(() => LeftVisible = visible);
    public void SetRightVisible(bool visible) => Set(() => RightVisible = visible);
    public void SetBottomVisible(bool visible) => Set(() => BottomVisible = visible);

    public void SetMusicPlayerVisible(bool visible) => Set(() => MusicPlayerVisible = visible);
    public void SetGraFxPreviewerVisible(bool visible) => Set(() => GraFxPreviewerVisible = visible);
    public void SetBladeStyleLibraryVisible(bool visible) => Set(() => BladeStyleLibraryVisible = visible);

    /// <summary>
    /// Changed fires even when the value does not change, for example SetLeftVisible(true) while
    /// the panel is already visible.
    /// </summary>
    private void Set(Action apply)
    {
        apply();
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
