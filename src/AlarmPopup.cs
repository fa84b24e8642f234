/*
 * Builds a small centered window for a fired alarm, showing its title and any notes. It has a
 * dismiss button and, only for alarms that carry a vessel id, a dismiss-and-jump button. Either
 * button goes through Close, which removes the alarm from the shared manager, optionally makes the
 * alarm's vessel the active one, and then destroys the window.
 */
using KSP.Game;
using KSP.Sim.impl;
using UnityEngine;
using UnityEngine.UIElements;
using UitkForKsp2.API;

namespace Alarmy;

/// <summary>A window shown when an alarm fires, with options to dismiss it or jump to its ship.</summary>
public static class AlarmPopup
{
    /// <summary>Opens the popup. Closing it removes the alarm.</summary>
    public static void Show(Alarm alarm)
    {
        var root = Element.Root();
        root.style.minWidth = 320;
        root.style.paddingTop = 8;
        root.style.paddingBottom = 8;
        root.style.paddingLeft = 8;
        root.style.paddingRight = 8;

        root.Add(Element.Label(text: alarm.Title));
        if (!string.IsNullOrEmpty(alarm.Notes))
            root.Add(Element.Label(text: alarm.Notes));

        GameObject window = null!;                     // assigned below before any close
        var dismiss = Element.Button(text: "Dismiss");
        dismiss.clicked += () => Close(alarm, window, jump: false);
        root.Add(dismiss);

        // Without a vessel id there is nothing to jump to, so only the plain dismiss button is
        // offered.
        if (!string.IsNullOrEmpty(alarm.VesselId))
        {
            var jump = Element.Button(text: "Dismiss and jump to ship");
            jump.clicked += () => Close(alarm, window, jump: true);
            root.Add(jump);
        }

        Extensions.CenterByDefault(root);
        var options = WindowOptions.Default;
        options.WindowId = "Alarmy_Alarm_" + alarm.Id;  // one window per alarm, never two on top
        window = Window.Create(options, root).gameObject;
    }

    private static void Close(Alarm alarm, GameObject window, bool jump)
    {
        // The alarm is removed before the jump and before the window is destroyed, so it is gone
        // even when the vessel lookup finds nothing.
        AlarmyPlugin.Manager.Remove(alarm.Id);
        if (jump) JumpToVessel(alarm);
        if (window != null) Object.Destroy(window);
    }

    /// <summary>Switches the game's active vehicle to the alarm's vessel.</summary>
    internal static void JumpToVessel(Alarm alarm)
    {
        var game = GameManager.Instance?.Game;
        // An id that is not a parsable GUID, such as an empty one, ends the jump silently; a
        // vessel that no longer exists is only logged.
        if (game == null || !System.Guid.TryParse(alarm.VesselId, out var guid))
            return;
        var vessel = game.UniverseModel.FindVesselComponent(new IGGuid(guid));
        if (vessel == null)
        {
            AlarmyPlugin.Log.LogInfo($"Alarm vessel no longer exists: {alarm.VesselId}");
            return;
        }
        game.ViewController.SetActiveVehicle(vessel, updateFocus: true);
    }
}
