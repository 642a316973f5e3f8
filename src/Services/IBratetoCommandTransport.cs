/*
 * Declares the command set that panels send to the saber. Every member returns void except the USB
 * start and end calls, which return Tasks.
 */
namespace ZalmeVan.MauiConfigurator.Services;

/// <summary>
/// The saber's commands, as BratetoConnectionService's FocusNetCommandTransport sends them.
/// </summary>
public interface IBratetoCommandTransport
{
    void PowerOn();
    void PowerOff();
    void Clash();
    void Stab();
    void Swing();
    void Spin();
    void Slash();
    void Blaster();
    void Force();
    void ForceClash();
    Task StartUsbAsync();
    Task EndUsbAsync();
    void StartMassStorage();
    void SaveConfig();
    void SaveFontConfig();
    void SavePrefs();
    /// <summary>
    /// BladeStyleLibraryService uses this to send style settings as "name=value" lines.
    /// </summary>
    void SendRaw(string command);
    void SetVolume(BratetoVolumeType type, int value);
    void SetMute(bool muted);
    void SetLockup(bool active);
    void SetDrag(bool active);
    /// <summary>
    /// RemoteControlPanel's Start track button passes null here.
    /// </summary>
    void StartTrack(int? trackNo);
    void StopTrack();
    void PauseTrack();
    void SelectFont(int index);
    void PlayLocalTrack(int? trackNo);
    void PlayISaberTrack(int? trackNo);
    void SetShuffle(int mode);
}
