/*
 * Turns an alarm type and a vessel into the Universal Time of that event, using the vessel's
 * current orbit patch or a chosen maneuver node. It also lists a vessel's future maneuver nodes so
 * one can be picked. SyncManeuverAlarms runs against the shared manager to keep pending maneuver
 * alarms tied to their nodes as the plan changes, and Name gives the display label for each type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KSP.Game;
using KSP.Sim;
using KSP.Sim.impl;
using KSP.Sim.Maneuver;

namespace Alarmy;

/// <summary>
/// Event times read straight off the game's patched-conics orbit state (KSP.Sim):
/// <list type="bullet">
///   <item>Apoapsis/Periapsis — the patch's TimeToAp/TimeToPe (closed orbits only).</item>
///   <item>Nodes — the true anomaly of the ascending node is −ω, of the descending node
///         π − ω; Kepler's equation turns it into a time after periapsis.</item>
///   <item>SOI change — the end of the current patch when it ends in an encounter or
///         escape.</item>
/// </list>
/// </summary>
public static class EventTimes
{
    /// <summary>
    /// Any type not listed here, including manual alarms, is labelled "Manual".
    /// </summary>
    public static string Name(AlarmType type) => type switch
    {
        AlarmType.Maneuver => "Maneuver",
        AlarmType.Apoapsis => "Apoapsis",
        AlarmType.Periapsis => "Periapsis",
        AlarmType.AscendingNode => "Ascending node",
        AlarmType.DescendingNode => "Descending node",
        AlarmType.SoiChange => "SOI change",
        _ => "Manual",
    };

    /// <summary>Upcoming nodes of the vessel's maneuver plan, by time (empty if none).</summary>
    public static List<ManeuverNodeData> Nodes(VesselComponent vessel, double now)
    {
        var plan = vessel?.SimulationObject?.ManeuverPlan;
        if (plan == null)
            return new List<ManeuverNodeData>();
        // Only nodes strictly later than now are kept, so a node at the current instant is left
        // out.
        return plan.GetNodes().Where(n => n.Time > now).OrderBy(n => n.Time).ToList();
    }

    /// <summary>
    /// Universal Time of the given event type for the vessel's current orbit, or false if the
    /// event doesn't exist (escape trajectory, no node, no SOI change).
    /// </summary>
    public static bool TryGet(AlarmType type, VesselComponent vessel, double now,
                              ManeuverNodeData node, out double ut)
    {
        ut = 0;
        IKeplerPatch orbit = vessel?.Orbit;
        if (orbit == null)
            return false;

        switch (type)
        {
            case AlarmType.Maneuver:
                if (node == null) return false;
                // The node's time is returned as is, without the final future-time check that the
                // other cases pass through.
                ut = node.Time;
                return true;
            case AlarmType.Apoapsis:
                if (orbit.eccentricity >= 1) return false;
                ut = now + orbit.TimeToAp;
                break;
            case AlarmType.Periapsis:
                if (orbit.eccentricity >= 1) return false;
                ut = now + orbit.TimeToPe;
                break;
            case AlarmType.AscendingNode:
            case AlarmType.DescendingNode:
                return TryNode(type == AlarmType.AscendingNode, orbit, now, out ut);
            case AlarmType.SoiChange:
                if (orbit.PatchEndTransition != PatchTransitionType.Encounter &&
                    orbit.PatchEndTransition != PatchTransitionType.Escape)
                    return false;
                ut = orbit.EndUT;
                break;
            default:
                return false;
        }
        // Rejects results that are not finite or not strictly after now, such as a time to
        // apoapsis of zero.
        return !double.IsNaN(ut) && !double.IsInfinity(ut) && ut > now;
    }

    /// <summary>
    /// Time of the next ascending or descending node of a closed orbit: the node's true
    /// anomaly is converted to eccentric and mean anomaly, offset from the next periapsis and
    /// wrapped into one period.
    /// </summary>
    private static bool TryNode(bool ascending, IKeplerPatch orbit, double now, out double ut)
    {
        ut = 0;
        double e = orbit.eccentricity;
        if (e >= 1 || orbit.period <= 0)
            return false;

        // Holds the node's true anomaly in radians: −ω for the ascending node and π − ω for the
        // descending one.
        double trueAnomaly = ascending ? -orbit.argumentOfPeriapsis
                                       : Math.PI - orbit.argumentOfPeriapsis;
        // Eccentric anomaly at the node, then Kepler's equation for the time after periapsis.
        double E = 2 * Math.Atan2(Math.Sqrt(1 - e) * Math.Sin(trueAnomaly / 2),
                                  Math.Sqrt(1 + e) * Math.Cos(trueAnomaly / 2));
        // Mean anomaly divided by 2π gives the fraction of a period after periapsis; a negative
        // anomaly gives a time before periapsis.
        double dt = (E - e * Math.Sin(E)) / (2 * Math.PI) * orbit.period;
        double toNode = orbit.TimeToPe + dt;
        // Example: e = 0, ω = π/2, ascending node. The anomaly −π/2 gives dt = −period/4; with
        // period 1000 and TimeToPe 100, toNode = −150, which wraps to 850.
        toNode -= Math.Floor(toNode / orbit.period) * orbit.period;   // wrap into [0, period)
        ut = now + toNode;
        // The wrap keeps toNode at or above zero, so unlike TryGet no check for a time after now
        // follows.
        return !double.IsNaN(ut) && !double.IsInfinity(ut);
    }

    /// <summary>
    /// Keeps each pending maneuver alarm at its node's current time, matched by the vessel
    /// and node ids stored in the alarm.
    /// </summary>
    public static void SyncManeuverAlarms(GameInstance game, AlarmManager manager)
    {
        foreach (var a in manager.Alarms)
        {
            if (a.Type != AlarmType.Maneuver || a.Fired)
                continue;
            // Alarms whose ids don't parse are skipped; if the vessel or node has vanished,
            // EventUT is left unchanged.
            if (!Guid.TryParse(a.VesselId, out var vid) || !Guid.TryParse(a.NodeId, out var nid))
                continue;
            var plan = game.UniverseModel
                .FindVesselComponent(new IGGuid(vid))?.SimulationObject?.ManeuverPlan;
            if (plan != null && plan.TryGetNode(nid, out var node))
                a.EventUT = node.Time;
        }
    }
}
