/*
 * One short test per job of the mod, run as a person runs it in the example: typed actions, then
 * what the screen, the log and the game state show.
 */
using System.IO;
using System.Linq;
using Alarmy.Example;
using SpaceWarp2.UI.API.Appbar;
using UnityEngine;
using Xunit;

namespace Alarmy.Tests;

/// <summary>
/// Drives the example session through each job a player does with the mod and checks what the
/// rendered screen text, the log and the alarm manager show afterwards. Each test issues typed
/// commands through Session.Do (appbar, click, type, pick, hover, wait, warp and so on) and reads
/// the screen string each command returns. AddAlarm's first argument is an offset in seconds from
/// the current time, as the remaining times checked below show. Several tests wait a fraction of a
/// second before reading the list so that a frame has run.
/// </summary>
public class JobTests : SessionTest
{
    [Fact]
    public void ModStartChecksItselfAndRegistersTheClockButton()
    {
        // Startup work is already done here: the self-check line is logged and exactly one app bar
        // button exists with its text and id. Pixel (15, 20) is white and corner (0, 0) is clear,
        // so the icon is drawn on a transparent background.
        Assert.Contains("Alarmy self-check passed", Log.ToString());
        var button = Assert.Single(Appbar.Buttons);
        Assert.Equal(("Alarm Clock", AlarmyPlugin.AppButtonId), (button.Text, button.Id));
        Assert.Equal(Color.white, button.Icon.GetPixel(15, 20));
        Assert.Equal(Color.clear, button.Icon.GetPixel(0, 0));
    }

    [Fact]
    public void CampaignUnloadClosesWindowsDestroysTheTickerAndEmptiesTheList()
    {
        Assert.Contains("Alarmy ticker started", Log.ToString());
        // An alarm one second out with sound on; opening the editor and hovering a marker first
        // puts those windows and objects up, so the unload below has something to tear down.
        AddAlarm(1, "Sound").PlaySound = true;
        Session.Do("appbar");
        Session.Do("click Create Alarm");
        Session.Do("hover ap");
        Session.Do("wait 1");
        Assert.Contains("[Sound]", Log.ToString());

        // Unload returns the screen after the campaign is left: both windows are gone, no ticker
        // remains, the marker button and sound anchor windows are gone and the alarm list is
        // empty.
        var screen = Session.Unload();
        Assert.DoesNotContain("Alarmy_AlarmClock", screen);
        Assert.DoesNotContain("Alarmy_AlarmEditor", screen);
        Assert.Empty(Object.FindObjectsByType<AlarmTicker>(FindObjectsSortMode.None));
        Assert.DoesNotContain(Session.Windows(), w => w.name is "Alarmy_MarkerButton" or "Alarmy_SoundAnchor");
        Assert.Empty(AlarmyPlugin.Manager.Alarms);
    }

    [Fact]
    public void AppButtonTogglesTheWindowAndItsCloseButtonTurnsTheButtonOff()
    {
        // The first appbar opens the window with its Close header and the second closes it, so the
        // button toggles.
        Assert.Contains("Alarm Clock  [Close]", Session.Do("appbar"));
        Assert.DoesNotContain("Alarmy_AlarmClock", Session.Do("appbar"));
        Session.Do("appbar");
        var screen = Session.Do("click Close");
        Assert.DoesNotContain("Alarmy_AlarmClock", screen);
        Assert.Contains("App bar: [Alarm Clock] off", screen);
    }

    [Fact]
    public void ListSortsSelectsDescribesFiltersAndRemoves()
    {
        // Early is 300 s in the past with its message off, so it does not raise a popup. After the
        // 0.5 s wait, Late's 600 s shows as 00:09:59 and, one second later, 00:09:58. Early sorts
        // above Late by time, and row 1 selects it.
        Assert.Contains("No alarms", Session.Do("appbar"));
        AddAlarm(600, "Late");
        AddAlarm(-300, "Early").Message = MessageMode.None;
        Session.Do("wait 0.5");
        var before = Session.Do("row 1");
        Assert.Contains("> Early", before);
        Assert.Contains("Late  0y, 0d, 00:09:59", before);
        Assert.Contains("Kerbal X\n    Crew: 3\n    Orbiting (Mun)", before);
        Assert.True(before.IndexOf("Early") < before.IndexOf("Late"));
        Assert.Contains("Late  0y, 0d, 00:09:58", Session.Do("wait 1"));

        // Early's time is already past, so the active-only filter hides it; a second click clears
        // the filter. With Relay Probe active, the vessel filter leaves nothing, since neither
        // alarm belongs to it.
        Assert.DoesNotContain("Early", Session.Do("click Active alarms only"));
        Session.Do("click Active alarms only");
        Session.Do("vessel Relay Probe");
        Assert.Contains("No alarms", Session.Do("click Active vessel only"));
        Session.Do("click Active vessel only");

        // Removing row 1 takes Early out and clears the selection.
        var after = Session.Do("click x #1");
        Assert.DoesNotContain("Early", after);
        Assert.Contains("Select an alarm", after);
    }

    [Fact]
    public void EditAppliesInPlaceReArmsAndCancelChangesNothing()
    {
        // The first alarm is past and already fired, so the edit below must also re-arm it.
        var first = AddAlarm(-10, "Old");
        first.Fired = true;
        AddAlarm(600, "Other");
        Session.Do("appbar");
        Session.Do("row 1");
        Assert.Contains("Edit Alarm", Session.Do("click Edit"));
        Session.Do("type 1 Changed");
        Session.Do("click Cancel");
        // Cancel leaves the very same instance at index 0.
        Assert.Same(first, AlarmyPlugin.Manager.Alarms[0]);

        Session.Do("click Edit");
        Session.Do("type 1 New");
        Session.Do("type 11 0");
        Session.Do("click Apply Changes");
        var edited = AlarmyPlugin.Manager.Alarms[0];
        // Apply keeps the id and position, takes the new title and zero margin, and clears Fired.
        // The old object still says Old, so the list holds a new instance, not the edited
        // original.
        Assert.Equal((first.Id, "New", 0d, false), (edited.Id, edited.Title, edited.MarginSeconds, edited.Fired));
        Assert.Equal("Old", first.Title);
    }

    [Fact]
    public void SwitchToMakesTheVesselActiveOrLogsThatItIsGone()
    {
        // The alarm belongs to Relay Probe. Switch To makes it active, and once that vessel is
        // destroyed the same click only logs that it is gone.
        AddAlarm(600).VesselId = Session.Probe.GlobalId.Guid.ToString("N");
        Session.Do("appbar");
        Session.Do("row 1");
        Assert.Contains("active: Relay Probe", Session.Do("click Switch To"));
        Session.Do("destroy Relay Probe");
        Session.Do("click Switch To");
        Assert.Contains("Alarm vessel no longer exists", Log.ToString());
    }

    [Fact]
    public void WarpNextWarpsToTheNextArmedTrigger()
    {
        // With no alarms the button is disabled. The disabled alarm at 100 s is skipped, so the
        // warp target is the trigger time of the alarm at 900 s.
        Assert.Contains("[Warp Next] (disabled)", Session.Do("appbar"));
        AddAlarm(100).Enabled = false;
        var next = AddAlarm(900);
        Session.Do("wait 0.5");
        Session.Do("click Warp Next");
        Assert.Equal(next.TriggerUT, Session.Game.ViewController.TimeWarp.WarpTarget);
    }

    [Fact]
    public void ManualAlarmStartsAnHourAheadFollowsItsFieldsAndNamesABlankTitle()
    {
        Session.Do("appbar");
        var editor = Session.Do("click Create Alarm");
        // A new manual alarm defaults to the active vessel's name with "manual", a one-minute
        // margin and an event an hour ahead.
        Assert.Contains("Title {1} Kerbal X: manual", editor);
        Assert.Contains("{11} 1  m", editor);
        Assert.Contains("Time until: 0y, 0d, 00:58:59", editor);
        // A blank title is stored as "Manual alarm" on apply. Field 11 at 30 makes a 1800 s
        // margin; after the edits the event sits at StartUT + 7200, so about 1:30 remains before
        // the trigger.
        Session.Do("type 1 ");
        Session.Do("type 11 30");
        Assert.Contains("Time until: 0y, 0d, 01:29:58", Session.Do("type 5 5"));
        Session.Do("click Apply Changes");
        var alarm = Assert.Single(AlarmyPlugin.Manager.Alarms);
        Assert.Equal(("Manual alarm", 1800d), (alarm.Title, alarm.MarginSeconds));
        Assert.Equal(Session.StartUT + 7200, alarm.EventUT, 0);
    }

    [Fact]
    public void ComputedAlarmTakesItsTimeFromTheOrbitOrSaysWhyNot()
    {
        Session.Do("appbar");
        Session.Do("click Create Alarm");
        // Periapsis takes its time from Kerbal X's orbit: StartUT + 1500, with the title built
        // from vessel and event.
        Session.Do("pick Type = Periapsis");
        Session.Do("click Apply Changes");
        var alarm = Assert.Single(AlarmyPlugin.Manager.Alarms);
        Assert.Equal(("Kerbal X: periapsis", Session.StartUT + 1500), (alarm.Title, alarm.EventUT));

        Session.Do("vessel Relay Probe");
        Session.Do("click Create Alarm");
        // Relay Probe's orbit has no apoapsis, so the editor explains why and disables Apply; with
        // no vessel at all, it says so instead.
        var screen = Session.Do("pick Type = Apoapsis");
        Assert.Contains("This event does not exist for the vessel's current orbit.", screen);
        Assert.Contains("[Apply Changes] (disabled)", screen);
        Session.Do("vessel none");
        Session.Do("click Create Alarm");
        Assert.Contains("No active vessel.", Session.Do("pick Type = SOI"));
    }

    [Fact]
    public void ManeuverAlarmStoresItsNodeAndFollowsItWhenMoved()
    {
        Session.Do("appbar");
        Session.Do("click Create Alarm");
        Assert.Contains("Maneuver node: <Node 1 in 0y, 0d, 00:39:59>", Session.Do("pick Type = Maneuver"));
        Session.Do("click Apply Changes");
        var alarm = Assert.Single(AlarmyPlugin.Manager.Alarms);
        // The alarm stores the node's id in "N" format, and after the node is moved by 600 s the
        // alarm's event time equals the node's new time.
        Assert.Equal(Session.Node.NodeID.ToString("N"), alarm.NodeId);
        Session.Do("move 600");
        Assert.Equal(Session.Node.Time, alarm.EventUT);
    }

    [Fact]
    public void DueAlarmKillsWarpPlaysTheSoundOpensThePopupAndFiresOnce()
    {
        var alarm = AddAlarm(3000, "Burn");
        alarm.PlaySound = true;
        // Warping 6000 s past an alarm 3000 s away stops exactly at its trigger time, cancels the
        // warp and shows the popup. A further second logs "Alarm due" only once and plays the
        // named sound event.
        Session.Do("warp 6000");
        Assert.Equal(alarm.TriggerUT, Now);
        Assert.Null(Session.Game.ViewController.TimeWarp.WarpTarget);
        Assert.Contains("Burn\n  [Dismiss]", Session.Render());
        Session.Do("wait 1");
        var log = Log.ToString();
        Assert.Single(log.Split('\n'), l => l.Contains("Alarm due: Burn"));
        Assert.Contains("[Sound] Play_ui_extended_stagging_add_select", log);

        // Reverting to before the trigger re-arms the alarm.
        Session.Do("revert 10");
        Assert.False(alarm.Fired);
    }

    [Fact]
    public void PopupDismissRemovesTheAlarmAndJumpSwitchesToItsShip()
    {
        AddAlarm(0, "One").Notes = "Check fuel";
        AddAlarm(0, "Two").VesselId = Session.Probe.GlobalId.Guid.ToString("N");
        // Both alarms are due at once, and the popup shows One's notes above its Dismiss button.
        Assert.Contains("One\n  Check fuel\n  [Dismiss]", Session.Do("wait 0.25"));
        // After this dismissal only Two remains. Its jump button then switches to Relay Probe,
        // removes it and leaves no popup.
        Session.Do("click Dismiss #2");
        Assert.Equal("Two", Assert.Single(AlarmyPlugin.Manager.Alarms).Title);
        var screen = Session.Do("click Dismiss and jump to ship");
        Assert.Contains("active: Relay Probe", screen);
        Assert.DoesNotContain("Dismiss", screen);
        Assert.Empty(AlarmyPlugin.Manager.Alarms);
    }

    [Fact]
    public void SavedAlarmsComeBackAndANewCampaignStartsEmpty()
    {
        var saved = AddAlarm(600, "Kept");
        var path = Path.GetTempFileName();
        // Saving to a temp file and loading it in a new session restores id, title, event time and
        // vessel. A session started without a file starts with no alarms.
        Session.Do("save " + path);
        Session.Dispose();

        using (var loaded = new Session(path))
        {
            var alarm = Assert.Single(AlarmyPlugin.Manager.Alarms);
            Assert.Equal((saved.Id, saved.Title, saved.EventUT, saved.VesselId), (alarm.Id, alarm.Title, alarm.EventUT, alarm.VesselId));
        }
        using (new Session())
            Assert.Empty(AlarmyPlugin.Manager.Alarms);
    }

    [Fact]
    public void MarkerButtonOpensTheEditorPrefilledWithTheHoveredEvent()
    {
        // Hovering the descending-node marker shows its button, and the editor opens with that
        // type chosen and SOI change disabled. Applying stores the node time StartUT + 4500, a 60
        // s margin and Kerbal X's id.
        Assert.Contains("[Create alarm]", Session.Do("hover dn"));
        var editor = Session.Do("click Create alarm");
        Assert.Contains("Type: <Descending node>", editor);
        Assert.Contains("SOI change (disabled)", editor);
        Session.Do("click Apply Changes");
        var alarm = Assert.Single(AlarmyPlugin.Manager.Alarms);
        Assert.Equal((AlarmType.DescendingNode, Session.StartUT + 4500, 60d), (alarm.Type, alarm.EventUT, alarm.MarginSeconds));
        Assert.Equal(Session.Ship.GlobalId.Guid.ToString("N"), alarm.VesselId);
    }
}
