/*
 * Wires the mod into SpaceWarp. On initialization it sets the shared logger, runs the alarm
 * self-checks, and registers save handling and the toolbar button. Loading a campaign starts a
 * ticker object that survives scene changes; unloading closes both windows, destroys the ticker
 * and empties the shared alarm list.
 */
using SpaceWarp2.API.Mods;
using SpaceWarp2.API.Logging;
using SpaceWarp2.UI.API.Appbar;
using UnityEngine;
using UnityEngine.SceneManagement;
using ILogger = SpaceWarp2.API.Logging.ILogger;

namespace Alarmy;

/// <summary>
/// Mod entry point: registers the app button and the save data, and runs the alarm ticker
/// while a campaign is loaded.
/// </summary>
public class AlarmyPlugin : GeneralMod
{
    public const string AppButtonId = "BTN-AlarmyAlarmClock";

    /// <summary>SpaceWarp's logger.</summary>
    public static ILogger Log = null!;

    /// <summary>The alarm list shared by the windows, the ticker and the save data.</summary>
    public static readonly AlarmManager Manager = new();

    private GameObject? _ticker;

    public override void OnPreInitialized()
    {
    }

    public override void OnInitialized()
    {
        // Set first, because the self-check log line and the save handlers both write through it.
        Log = SWLogger;
        AlarmManagerChecks.Run();
        Log.LogInfo("Alarmy self-check passed");
        AlarmSaveData.Register(Manager);
        // The toolbar icon is drawn in code.
        Appbar.RegisterAppButton("Alarm Clock", AppButtonId, ClockIcon.Create(), AlarmClockWindow.SetOpen);
    }

    public override void OnCampaignLoaded()
    {
        _ticker = new GameObject("AlarmyTicker");
        // Without this call, the ticker would be destroyed on the next scene load in the middle of
        // a campaign.
        Object.DontDestroyOnLoad(_ticker);
        _ticker.AddComponent<AlarmTicker>().Manager = Manager;
        Log.LogInfo("Alarmy ticker started");
    }

    public override void OnCampaignUnloading()
    {
        AlarmClockWindow.SetOpen(false);
        AlarmEditorWindow.Close();
        if (_ticker != null)
            Object.Destroy(_ticker);
        // Alarms belong to the campaign; loading it again restores them from the save.
        Manager.Alarms.Clear();
    }

    public override void OnPostInitialized() { }
}
