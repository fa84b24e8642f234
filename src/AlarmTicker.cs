/*
 * Each frame, once a universe exists, refreshes the marker button, moves maneuver alarms to their
 * nodes' current times, and then asks the manager which alarms are due at the current universe
 * time. Each due alarm is logged and, following its own settings, stops warp or pauses, plays the
 * sound, opens a popup, and is removed if marked for deletion. Destroying the ticker's GameObject
 * disposes the marker button and the sound window.
 */
using KSP.Game;
using UnityEngine;

namespace Alarmy;

/// <summary>
/// Play-time host: a GameObject (created on campaign load) whose MonoBehaviour calls
/// AlarmManager every frame; when the manager reports due alarms, the ticker stops warp if
/// requested, then plays a sound and shows popups per the alarm's settings.
/// </summary>
public class AlarmTicker : MonoBehaviour
{
    [System.NonSerialized]
    public AlarmManager Manager;

    private readonly MarkerAlarmButton _markerButton = new();

    private void OnDestroy()
    {
        _markerButton.Dispose();
        AlarmSound.Dispose();
    }

    private void Update()
    {
        var game = GameManager.Instance?.Game;
        if (game?.UniverseModel == null)
            return;

        _markerButton.Update();
        // Syncing before CheckDue lets a maneuver node that has moved fire at its new time in this
        // same frame.
        EventTimes.SyncManeuverAlarms(game, Manager);
        var due = Manager.CheckDue(game.UniverseModel.UniverseTime);
        foreach (var alarm in due)
        {
            AlarmyPlugin.Log.LogInfo($"Alarm due: {alarm.Title}");
            ApplyWarpAction(game, alarm);
            if (alarm.PlaySound)
                AlarmSound.Play();
            if (ShouldShowMessage(game, alarm))
                AlarmPopup.Show(alarm);
            if (alarm.DeleteWhenDone)
                Manager.Remove(alarm.Id);
        }
    }

    /// <summary>
    /// Whether a fired alarm opens a popup: never, always, or only when its ship is not the
    /// active one.
    /// </summary>
    private static bool ShouldShowMessage(GameInstance game, Alarm alarm)
    {
        switch (alarm.Message)
        {
            case MessageMode.None:
                return false;
            case MessageMode.Show:
                return true;
            default:    // only when another ship (or none) is active
                var active = game.ViewController?.GetActiveSimVessel(onlyPlayerControlled: true);
                // The vessel id must be stored as 32 hex digits without hyphens (the "N" format)
                // to match the active ship; any other form counts as a different ship, so the
                // popup is shown.
                return active == null || active.GlobalId.Guid.ToString("N") != alarm.VesselId;
        }
    }

    /// <summary>
    /// Stops time warp for any warp action, and also pauses the game when asked.
    /// </summary>
    private static void ApplyWarpAction(GameInstance game, Alarm alarm)
    {
        var view = game.ViewController;
        if (view == null)
            return;
        if (alarm.Warp != WarpAction.DoNothing)
            view.TimeWarp?.StopTimeWarp(stopWarpRate: true);
        if (alarm.Warp == WarpAction.PauseGame)
            view.SetPause(isPaused: true);
    }
}
