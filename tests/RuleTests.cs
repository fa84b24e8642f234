/*
 * The rules the jobs rest on: when an alarm is due, how event times are found, how times are
 * read and written, what a fired alarm does, and how a maneuver gizmo finds its node.
 */
using System;
using System.Linq;
using KSP.Map;
using KSP.Sim;
using KSP.Sim.impl;
using KSP.Sim.Maneuver;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using Object = UnityEngine.Object;

namespace Alarmy.Tests;

/// <summary>
/// Checks the rules beneath the jobs: AlarmManager.CheckDue, EventTimes and TimeText on hand-built
/// values, and TimeFields as a standalone element. The popup, warp and gizmo-matching rules run
/// through the session instead. Orbits come from the Vessel helper, so each expected time can be
/// traced from its fields.
/// </summary>
public class RuleTests : SessionTest
{
    [Fact]
    public void CheckDueFiresOnceReArmsAfterARevertAndSkipsDisabledAlarms()
    {
        // With EventUT 100 and margin 10, the trigger is 90. At 89.9 nothing fires, at 90 the
        // alarm fires, and at 1000 it stays quiet because it already fired. Going back to 80
        // (before the trigger) re-arms it, so 95 fires it again. The disabled alarm at 50 never
        // fires.
        var manager = new AlarmManager();
        var alarm = new Alarm { EventUT = 100, MarginSeconds = 10 };
        var disabled = new Alarm { EventUT = 50, Enabled = false };
        manager.Add(alarm);
        manager.Add(disabled);
        Assert.Empty(manager.CheckDue(89.9));
        Assert.Same(alarm, Assert.Single(manager.CheckDue(90)));
        Assert.Empty(manager.CheckDue(1000));
        Assert.Empty(manager.CheckDue(80));
        Assert.Single(manager.CheckDue(95));
        Assert.False(disabled.Fired);
    }

    /// <summary>
    /// A vessel holding only an orbit with period 1000, argument of periapsis π/2 and end UT 5000.
    /// Eccentricity, times to apoapsis and periapsis, and the patch-end transition vary per case.
    /// </summary>
    private static VesselComponent Vessel(double e, double timeToAp = 300, double timeToPe = 800,
        PatchTransitionType end = PatchTransitionType.Final) => new()
    {
        Orbit = new PatchedConicsOrbit
        {
            eccentricity = e, period = 1000, argumentOfPeriapsis = Math.PI / 2,
            TimeToAp = timeToAp, TimeToPe = timeToPe, PatchEndTransition = end, EndUT = 5000
        }
    };

    [Fact]
    public void EventTimesExistOnlyWhereTheOrbitHasThem()
    {
        // At time 1000, apoapsis is 1000 + 300 = 1300 and periapsis 1000 + 800 = 1800.
        // Eccentricity 1.2 has no apoapsis and no nodes, a zero time to periapsis yields none, and
        // SOI change exists only when the patch ends in an encounter, at EndUT 5000. Maneuver
        // without a node yields none.
        Assert.True(EventTimes.TryGet(AlarmType.Apoapsis, Vessel(0.5), 1000, null, out var ap));
        Assert.True(EventTimes.TryGet(AlarmType.Periapsis, Vessel(0.5), 1000, null, out var pe));
        Assert.Equal((1300d, 1800d), (ap, pe));
        Assert.False(EventTimes.TryGet(AlarmType.Apoapsis, Vessel(1.2), 1000, null, out _));
        Assert.False(EventTimes.TryGet(AlarmType.Periapsis, Vessel(0.5, timeToPe: 0), 1000, null, out _));
        Assert.False(EventTimes.TryGet(AlarmType.AscendingNode, Vessel(1.2), 1000, null, out _));
        Assert.False(EventTimes.TryGet(AlarmType.SoiChange, Vessel(0.5), 1000, null, out _));
        Assert.True(EventTimes.TryGet(AlarmType.SoiChange, Vessel(0.5, end: PatchTransitionType.Encounter), 1000, null, out var soi));
        Assert.Equal(5000, soi);
        Assert.False(EventTimes.TryGet(AlarmType.Maneuver, Vessel(0.5), 1000, null, out _));
    }

    [Fact]
    public void NodeTimesComeFromTheArgumentOfPeriapsis()
    {
        // On a circle, periapsis comes at 1000 + 100 = 1100. With the argument of periapsis a
        // quarter turn, the descending node is a quarter period later at 1350 and the ascending
        // node three quarters later at 1850.
        var circle = Vessel(0, timeToPe: 100);
        Assert.True(EventTimes.TryGet(AlarmType.AscendingNode, circle, 1000, null, out var an));
        Assert.True(EventTimes.TryGet(AlarmType.DescendingNode, circle, 1000, null, out var dn));
        Assert.Equal(1850, an, 6);
        Assert.Equal(1350, dn, 6);
    }

    [Fact]
    public void ManeuverAlarmsFollowTheirOwnNodeOnly()
    {
        // A second node far ahead must not be taken by the alarm whose node id matches nothing.
        var other = new ManeuverNodeData { Time = Now + 9000 };
        Session.Ship.SimulationObject.ManeuverPlan.Nodes.Add(other);
        var ship = Session.Ship.GlobalId.Guid.ToString("N");
        var mine = new Alarm { Type = AlarmType.Maneuver, VesselId = ship, NodeId = Session.Node.NodeID.ToString("N"), EventUT = 1 };
        var lost = new Alarm { Type = AlarmType.Maneuver, VesselId = ship, NodeId = Guid.NewGuid().ToString("N"), EventUT = 2 };
        var manager = new AlarmManager();
        manager.Add(mine);
        manager.Add(lost);
        EventTimes.SyncManeuverAlarms(Session.Game, manager);
        // The matching alarm takes its node's time; the unmatched one keeps EventUT 2.
        Assert.Equal((Session.Node.Time, 2d), (mine.EventUT, lost.EventUT));
    }

    [Fact]
    public void TimeTextSplitsByTheGameCalendar()
    {
        var f = KSPUtil.dateTimeFormatter;
        // Two years, three days and 5:06:07.9 print as Year 3, Day 4, so years and days count from
        // one, and the fraction of a second is dropped. A negative span prints a leading minus
        // before its magnitude.
        Assert.Equal("Year 3, Day 4 - 5h6m, 7s", TimeText.Date(2 * f.Year + 3 * f.Day + 5 * f.Hour + 6 * f.Minute + 7.9));
        Assert.Equal("-0y, 1d, 00:01:30", TimeText.Remaining(-f.Day - 90));
    }

    [Fact]
    public void TimeFieldsReadBackWhatTheyShowAndTreatBadEntriesAsTheLeast()
    {
        var date = new TimeFields(true) { Seconds = KSPUtil.dateTimeFormatter.Year + 3661 };
        var boxes = date.Children().OfType<TextField>().ToArray();
        // One year plus 3661 s shows year 2, day 1, then 1 h, 1 m, 1 s, and reads back the same
        // seconds.
        Assert.Equal(new[] { "2", "1", "1", "1", "1" }, boxes.Select(b => b.value));
        Assert.Equal(KSPUtil.dateTimeFormatter.Year + 3661, date.Seconds);
        // A blank year and a non-numeric hour count as the least value, leaving 1 m 1 s = 61.
        boxes[0].value = "";
        boxes[2].value = "x";
        Assert.Equal(61, date.Seconds);

        var duration = new TimeFields(false) { Seconds = 90 };
        var changed = 0;
        duration.Changed += () => changed++;
        // A negative entry in the first box adds nothing, so Seconds stays 90, yet the edit raises
        // Changed once.
        duration.Children().OfType<TextField>().First().value = "-1";
        Assert.Equal((90d, 1), (duration.Seconds, changed));
    }

    [Theory]
    [InlineData(MessageMode.None, "Kerbal X", false)]
    [InlineData(MessageMode.Show, "Kerbal X", true)]
    [InlineData(MessageMode.ShowIfOtherVessel, "Kerbal X", false)]
    [InlineData(MessageMode.ShowIfOtherVessel, "Relay Probe", true)]
    public void MessageModeDecidesThePopup(MessageMode mode, string active, bool shown)
    {
        // Show always pops up and None never does. ShowIfOtherVessel pops up only when Relay
        // Probe, not Kerbal X, is the active vessel.
        Session.Do("vessel " + active);
        AddAlarm(0, "Due").Message = mode;
        Assert.Equal(shown, Session.Do("wait 0.25").Contains("[Dismiss]"));
    }

    [Theory]
    [InlineData(WarpAction.DoNothing, true, false)]
    [InlineData(WarpAction.KillWarp, false, false)]
    [InlineData(WarpAction.PauseGame, false, true)]
    public void WarpActionDecidesWarpAndPause(WarpAction action, bool warping, bool paused)
    {
        var view = Session.Game.ViewController;
        // Warp is running before the alarm falls due. Only the pause row also deletes when done,
        // so an empty list marks that row alone.
        view.TimeWarp.WarpTo(Now + 100000, 1, 10);
        var alarm = AddAlarm(0);
        alarm.Warp = action;
        alarm.DeleteWhenDone = paused;
        Session.Do("wait 0.25");
        Assert.Equal((warping, paused), (view.TimeWarp.WarpTarget != null, view.IsPaused));
        Assert.Equal(paused, AlarmyPlugin.Manager.Alarms.Count == 0);
    }

    /// <summary>
    /// Hovers the maneuver gizmo, creates an alarm from it and returns the single stored alarm.
    /// </summary>
    private Alarm AlarmFromGizmo()
    {
        Session.Do("hover node");
        Session.Do("click Create alarm");
        Session.Do("click Apply Changes");
        return AlarmyPlugin.Manager.Alarms.Single();
    }

    [Fact]
    public void GizmoWithAnotherIdTakesTheOnlyNode()
    {
        // Giving the gizmo a fresh id matches no node, so the only node is taken, and the log says
        // so.
        Object.FindObjectsByType<MapManeuverGizmo>(FindObjectsSortMode.None).Single().DataID = new IGGuid(Guid.NewGuid());
        Assert.Equal(Session.Node.NodeID.ToString("N"), AlarmFromGizmo().NodeId);
        Assert.Contains("matched to its node: only node", Log.ToString());
    }

    [Fact]
    public void GizmosWithOtherIdsTakeTheNodeInTheSameOrder()
    {
        // The first gizmo's id no longer matches, and a second node and gizmo are added. The gizmo
        // that is matched gets the second node, logged as "by order (2 of 2)".
        Object.FindObjectsByType<MapManeuverGizmo>(FindObjectsSortMode.None).Single().DataID = new IGGuid(Guid.NewGuid());
        var second = new ManeuverNodeData { Time = Now + 3000 };
        Session.Ship.SimulationObject.ManeuverPlan.Nodes.Add(second);
        Session.AddGizmo(Guid.NewGuid(), new Rect(1400, 300, 20, 20));
        Assert.Equal(second.NodeID.ToString("N"), AlarmFromGizmo().NodeId);
        Assert.Contains("matched to its node: by order (2 of 2)", Log.ToString());
    }
}
