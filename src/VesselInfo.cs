/*
 * Builds the text shown for an alarm's vessel: a prompt when no alarm is selected, a notice when
 * VesselId is not a GUID or matches no vessel, and otherwise its name, crew count, situation and
 * main body.
 */
using System;
using System.Linq;
using KSP.Game;
using KSP.Sim.impl;

namespace Alarmy;

/// <summary>
///     Who an alarm's vessel is, and whether it still exists.
/// </summary>
public static class VesselInfo
{
    public static string Describe(GameInstance game, Alarm alarm)
    {
        if (alarm == null) return "Select an alarm to see its vessel.";
        if (!Guid.TryParse(alarm.VesselId, out var guid)) return "No vessel linked to this alarm.";

        var vessel = game.UniverseModel.FindVesselComponent(new IGGuid(guid));
        if (vessel == null) return "Vessel not found. It may have been destroyed or recovered.";

        var crew = game.SessionManager.KerbalRosterManager.GetAllKerbalsInVessel(vessel.GlobalId).Count();
        var body = vessel.mainBody != null ? vessel.mainBody.bodyName : "unknown";
        return $"{vessel.DisplayName}\nCrew: {crew}\n{vessel.Situation} ({body})";
    }
}
