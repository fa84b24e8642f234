/*
 * Hooks the shared alarm manager into the game's save cycle. On save its alarm list is copied into
 * an AlarmSaveData object, on load the saved list replaces the manager's, and a new campaign
 * starts with an empty list.
 */
using System.Collections.Generic;
using SpaceWarp2.API.Backend.SaveGameManager;
using SpaceWarp2.API.SaveGameManager;

namespace Alarmy;

/// <summary>
/// Alarm persistence on SpaceWarp's mod-save API, which hooks the game's own save/load events.
/// </summary>
public class AlarmSaveData
{
    public List<Alarm> Alarms = new();

    private const string SaveId = "Alarmy.Alarms";

    /// <summary>Registers the save/load handlers (call once, from the plugin's init).</summary>
    public static void Register(AlarmManager manager)
    {
        // Retry-safe in case a previous attempt at this ID left a registered handler.
        ModSaves.UnRegisterSaveLoadGameData(SaveId);

        ModSaves.RegisterSaveLoadGameData<AlarmSaveData>(
            SaveId,
            // Save: copy the alarm list into the save data.
            data =>
            {
                // A fresh list, so alarms added or removed after the save do not change the data
                // being written.
                data.Alarms = new List<Alarm>(manager.Alarms);
                AlarmyPlugin.Log.LogInfo($"Alarmy saved {data.Alarms.Count} alarm(s)");
            },
            // Load: the data arrives already filled in; copy the list back out.
            data =>
            {
                manager.Alarms.Clear();
                // Guards against save data whose list is missing, which then loads as no alarms.
                if (data.Alarms is not null)
                    manager.Alarms.AddRange(data.Alarms);
                AlarmyPlugin.Log.LogInfo($"Alarmy loaded {manager.Alarms.Count} alarm(s)");
            },
            // New campaign: a fresh empty object.
            _ =>
            {
                manager.Alarms.Clear();
                return new AlarmSaveData();
            });
    }
}
