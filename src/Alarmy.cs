/*
 * Keeps a list of alarms that each ring at their event time minus a margin, and provides two
 * windows for working with them. AlarmManager.CheckDue marks alarms as fired once universe time
 * reaches their trigger, and re-arms them if time goes back before it. AlarmClockWindow lists the
 * filtered alarms sorted by trigger time and polls every 500 ms. It patches the remaining-time
 * labels on each poll and rebuilds rows only when the visible set or the selection changes.
 * AlarmEditorWindow edits a clone of an alarm, or a new one. On Apply it replaces the listed alarm
 * with the same Id or appends it, then refreshes the clock window. Each window keeps its
 * GameObject in a static field, so opening it either reuses or replaces the one instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KSP.Game;
using KSP.Sim.impl;
using KSP.Sim.Maneuver;
using UnityEngine;
using UnityEngine.UIElements;
using UitkForKsp2.Controls;

namespace Alarmy
{
    /// <summary>One alarm. <see cref="EventUT"/> is the real event, <see cref="MarginSeconds"/> is how long
    /// before it the alarm fires (the UI edits both the margin and the event date).</summary>
    [Serializable]
    public class Alarm
    {
        /// <summary>
        /// Stored as 32 hex digits with no dashes ("N" format). The Id is the key for selection,
        /// removal and the editor's replace-or-add, and Clone keeps it.
        /// </summary>
        public string Id = Guid.NewGuid().ToString("N");
        public string Title = "";
        public string Notes = "";
        public AlarmType Type;
        public double EventUT;
        /// <summary>
        /// Subtracted from EventUT to get the trigger time: an event at 100 with a margin of 10
        /// triggers at 90.
        /// </summary>
        public double MarginSeconds;
        /// <summary>
        /// Uses the same "N" GUID format as the active vessel id in the clock window's vessel
        /// filter; an empty string means no vessel.
        /// </summary>
        public string VesselId = "";
        public string NodeId = "";
        public WarpAction Warp = WarpAction.KillWarp;
        public MessageMode Message = MessageMode.Show;
        public bool PlaySound;
        public bool DeleteWhenDone;
        public bool Enabled = true;
        /// <summary>
        /// Set by CheckDue when the alarm rings. It is cleared again when time falls back before
        /// the trigger, or when Apply in the editor moves the trigger into the future.
        /// </summary>
        public bool Fired;

        public double TriggerUT => EventUT - MarginSeconds;

        /// <summary>
        /// A shallow MemberwiseClone is enough because every field is a value type or an immutable
        /// string. Editing the copy leaves the listed alarm untouched until Apply swaps the copy
        /// in.
        /// </summary>
        public Alarm Clone()
        {
            return (Alarm)MemberwiseClone();
        }
    }

    /// <summary>The Alarm Clock window: every alarm, sortable clock, remaining time and warp controls.</summary>
    public static class AlarmClockWindow
    {
        /// <summary>
        /// Opening only creates when no window exists and closing only acts when one does, so
        /// repeated calls with the same value do nothing.
        /// </summary>
        public static void SetOpen(bool open)
        {
            if (open && _window == null)
            {
                Create();
            }
            else if (!open && _window != null)
            {
                UnityEngine.Object.Destroy(_window);
                _window = null;
                SetAppButtonOff();
            }
        }

        /// <summary>Closing the shell only destroys its GameObject, so tell Redux too or the button sticks on.</summary>
        private static void SetAppButtonOff()
        {
            try
            {
                // The app bar backend is found by assembly-qualified name through reflection, so
                // nothing here is linked against it at compile time. If the type, property or
                // method is absent, the null-conditionals skip the call; any exception, including
                // from Invoke, is only logged as a warning.
                var backend = Type.GetType("Redux.UI.AppBar.AppbarBackend, Ksp2Redux");
                var instance = backend?.GetProperty("Instance",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?.GetValue(null);
                backend?.GetMethod("SetFlightButtonState",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                    ?.Invoke(instance, new object[] { AlarmyPlugin.AppButtonId, false });
            }
            catch (Exception e)
            {
                AlarmyPlugin.Log.LogWarning("Alarmy could not reset the app bar button: " + e.Message);
            }
        }

        private static void Create()
        {
            var shell = new AppShell
            {
                Title = "Alarm Clock",
                style = { width = 480, height = 440 }
            };
            // Routing the close button through SetOpen clears the static field and resets the app
            // bar button, not just the GameObject.
            shell.CloseClicked += () => SetOpen(false);

            var body = GameUi.Body();
            body.style.flexGrow = 1;
            shell.Add(body);

            _list = new ScrollView();
            _list.style.flexGrow = 1;
            _list.style.minHeight = 100;
            body.Add(_list);

            // Filters: show every alarm, only the ones not yet fired, only those of the active craft.
            _activeOnly = new ToggleChip("Active alarms only", false);
            _vesselOnly = new ToggleChip("Active vessel only", false);
            // Both filters force a redraw so the list reflects the new filter on the same click.
            _activeOnly.ValueChanged += _ => Refresh(true);
            _vesselOnly.ValueChanged += _ => Refresh(true);
            var filters = new VisualElement { style = { flexDirection = FlexDirection.Row, marginTop = 8 } };
            filters.Add(_activeOnly);
            filters.Add(_vesselOnly);
            body.Add(filters);

            // Describes the selected alarm's vessel, so the player can tell which vessel an alarm is for.
            _info = GameUi.WrappedLabel("");
            _info.style.minHeight = 64f;
            _info.style.marginTop = 10;
            _info.style.paddingLeft = 4;
            body.Add(_info);

            _clock = new Label();
            _clock.style.marginTop = 4;
            _clock.style.marginBottom = 6;
            _clock.style.paddingLeft = 4;
            body.Add(_clock);

            var actions = new VisualElement();
            actions.AddToClassList("oab-window-actions");
            shell.Add(actions);

            _edit = GameUi.ActionButton("Edit", () => AlarmEditorWindow.Open(SelectedAlarm()));
            actions.Add(_edit);
            _switchTo = GameUi.ActionButton("Switch To", SwitchToSelected);
            actions.Add(_switchTo);
            _warpNext = GameUi.ActionButton("Warp Next", WarpToNext);
            actions.Add(_warpNext);
            actions.Add(GameUi.ActionButton("Create Alarm", () => AlarmEditorWindow.Open(null)));

            _window = GameUi.Show(shell, "Alarmy_AlarmClock", true, 420f, 360f);

            // Resetting the drawn state makes the first poll after reopening compare against an
            // empty key instead of the previous window's.
            _drawnState = "";
            // The poll passes false, so it only rebuilds rows when the id-and-selection key
            // differs from the one last drawn.
            shell.schedule.Execute(() => Refresh(false)).Every(500);
            Refresh(true);
        }

        internal static void RefreshNow()
        {
            Refresh(true);
        }

        /// <summary>
        /// Returns early when the window is closed or there is no universe, which also covers a
        /// poll that arrives after closing.
        /// </summary>
        private static void Refresh(bool force)
        {
            var game = GameManager.Instance?.Game;
            if (_window == null || game?.UniverseModel == null)
            {
                return;
            }
            var now = game.UniverseModel.UniverseTime;
            _clock.text = TimeText.Date(now); // live clock in date form

            // This is an empty string when there is no active vessel. With the vessel filter on,
            // alarms whose VesselId is also empty still match.
            var activeVesselId = game.ViewController?.GetActiveSimVessel(true)?.GlobalId.Guid.ToString("N") ?? "";
            // The active filter hides fired alarms but not disabled ones. OrderBy is stable, so
            // alarms with equal trigger times keep their list order.
            var visible = AlarmyPlugin.Manager.Alarms
                .Where(a => !_activeOnly.Value || !a.Fired)
                .Where(a => !_vesselOnly.Value || a.VesselId == activeVesselId)
                .OrderBy(a => a.TriggerUT).ToList();

            // Rebuild rows only when the list or the selection changes; the remaining time is patched in
            // place a couple of times a second so rows aren't thrown away while you're clicking on them.
            var state = string.Join(",", visible.Select(a => a.Id)) + "|" + _selectedId;
            // The key joins visible ids plus the selection: alarms A and B with A selected give
            // "A,B|A". Clicking B gives "A,B|B", and the changed key forces a rebuild that moves
            // the highlight.
            if (force || state != _drawnState)
            {
                _drawnState = state;
                Redraw(visible);
            }
            // Only labels registered by the last Redraw are patched; remaining time is measured to
            // the trigger, not to the event.
            foreach (var alarm in visible)
            {
                if (RemainingLabels.TryGetValue(alarm.Id, out var label))
                {
                    label.text = TimeText.Remaining(alarm.TriggerUT - now);
                }
            }

            // These are recomputed on every poll because the selected alarm can vanish, for
            // example after removal, leaving SelectedAlarm null and both buttons disabled.
            _info.text = VesselInfo.Describe(game, SelectedAlarm());

            _edit.SetEnabled(SelectedAlarm() != null);
            _switchTo.SetEnabled(SelectedAlarm() != null);
            // Warp Next is enabled only when some enabled, unfired alarm triggers strictly after
            // now.
            _warpNext.SetEnabled(NextAlarm(now) != null);
        }

        private static void Redraw(List<Alarm> visible)
        {
            _list.Clear();
            // Clearing the map drops labels of the discarded rows so later polls never write to
            // detached elements.
            RemainingLabels.Clear();
            if (visible.Count == 0)
            {
                _list.Add(new Label("No alarms"));
            }
            foreach (var alarm in visible)
            {
                var row = new VisualElement
                {
                    style =
                    {
                        flexDirection = FlexDirection.Row,
                        alignItems = Align.Center
                    }
                };
                if (alarm.Id == _selectedId)
                {
                    row.style.backgroundColor = new Color(1f, 1f, 1f, 0.12f);
                }
                // The click and remove handlers capture the id string rather than the Alarm, so
                // they act by key on whatever is in the list at click time.
                var id = alarm.Id;
                row.RegisterCallback<ClickEvent>(_ =>
                {
                    _selectedId = id;
                    Refresh(true);
                });
                var title = new Label(alarm.Title);
                title.style.flexGrow = 1;
                row.Add(title);
                var remaining = new Label();
                RemainingLabels[alarm.Id] = remaining;
                row.Add(remaining);
                var remove = new Button { text = "x" };
                remove.AddToClassList("destructive");
                // Removal does not clear the selection; if the removed alarm was selected,
                // SelectedAlarm simply returns null from then on.
                remove.clicked += () =>
                {
                    AlarmyPlugin.Manager.Remove(id);
                    Refresh(true);
                };
                row.Add(remove);
                _list.Add(row);
            }
        }

        private static Alarm SelectedAlarm()
        {
            return AlarmyPlugin.Manager.Alarms.FirstOrDefault(a => a.Id == _selectedId);
        }

        private static Alarm NextAlarm(double now)
        {
            // Unlike the list, this ignores the filters, so Warp Next may target an alarm that is
            // currently hidden.
            return AlarmyPlugin.Manager.Alarms.Where(a => a.Enabled && !a.Fired && a.TriggerUT > now)
                .OrderBy(a => a.TriggerUT).FirstOrDefault();
        }

        private static void SwitchToSelected()
        {
            var alarm = SelectedAlarm();
            if (alarm != null)
            {
                AlarmPopup.JumpToVessel(alarm);
            }
        }

        private static void WarpToNext()
        {
            var game = GameManager.Instance?.Game;
            if (game?.UniverseModel == null)
            {
                return;
            }
            var alarm = NextAlarm(game.UniverseModel.UniverseTime);
            if (alarm != null)
            {
                // Warps to the trigger time rather than the event time, so the margin still
                // remains when warp ends.
                game.ViewController.TimeWarp.WarpTo(alarm.TriggerUT, 1f, 10f);
            }
        }

        private static GameObject _window;
        private static ScrollView _list;
        private static Label _clock;
        private static Label _info;
        private static ToggleChip _activeOnly;
        private static ToggleChip _vesselOnly;
        private static Button _edit;
        private static Button _switchTo;
        private static Button _warpNext;
        private static string _selectedId = "";
        private static string _drawnState = "";
        private static readonly Dictionary<string, Label> RemainingLabels = new Dictionary<string, Label>();
    }

    /// <summary>Creates or edits one alarm: an event date and a margin that decides how soon before it
    /// the alarm rings, with the matching clock readouts.</summary>
    public static class AlarmEditorWindow
    {
        public static void Close()
        {
            if (_window == null)
            {
                return;
            }
            UnityEngine.Object.Destroy(_window);
            _window = null;
        }

        /// <summary>
        /// Without an existing alarm, a prefill is used as a new alarm with its event already
        /// fixed; with neither, a default manual alarm is made. Closing first keeps only one editor
        /// open.
        /// </summary>
        public static void Open(Alarm existing, Alarm prefill = null)
        {
            Close();
            var game = GameManager.Instance?.Game;
            if (game?.UniverseModel == null)
            {
                return;
            }

            var isNew = existing == null;
            var fixedEvent = isNew && prefill != null; // node alarm from the maneuver tooltip: event already known
            // A prefill is edited directly rather than cloned; an existing alarm is always cloned.
            var alarm = isNew ? (prefill ?? NewAlarm(game)) : existing.Clone();
            var vessel = game.ViewController?.GetActiveSimVessel(true);

            var shell = new AppShell { Title = isNew ? "Create Alarm" : "Edit Alarm" };
            shell.style.width = 480;
            shell.CloseClicked += Close;

            // Labels follow Enum.GetValues order, and the code converts between selector index and
            // AlarmType with plain casts in both directions.
            var types = ((AlarmType[])Enum.GetValues(typeof(AlarmType))).Select(EventTimes.Name).ToArray();
            var type = new Selector("Type", types) { value = (int)alarm.Type };
            type.SetEnabled(isNew && !fixedEvent); // editing keeps the type; node/hyperbolic alarms keep theirs
            // Maneuver-node alarms can pick which of the vessel's nodes they track.
            var nodePicker = new Selector("Maneuver node", new[] { "none" });
            var status = GameUi.WrappedLabel("");

            var title = new TextField("Title") { value = alarm.Title };
            var notes = new TextField("Notes") { value = alarm.Notes, multiline = true };
            notes.style.height = 64;
            var warp = new Selector("Warp action", new[] { "Do nothing", "Kill warp", "Pause game" }) { value = (int)alarm.Warp };
            var message = new Selector("Message", new[] { "None", "Show", "Only if other vessel" })
                { value = (int)alarm.Message };
            var sound = new ToggleChip("Play sound", alarm.PlaySound);
            var deleteWhenDone = new ToggleChip("Delete when done", alarm.DeleteWhenDone);
            var chips = new VisualElement { style = { flexDirection = FlexDirection.Row } };
            chips.Add(sound);
            chips.Add(deleteWhenDone);

            var eventAt = new TimeFields(true) { Seconds = alarm.EventUT };
            var margin = new TimeFields(false) { Seconds = alarm.MarginSeconds };
            var timeOf = GameUi.WrappedLabel("");
            var timeUntil = GameUi.WrappedLabel("");
            // Apply is assigned after the local functions that reference it, so UpdateTimes uses
            // ?. to skip enabling it while it is still null.
            Button apply = null;
            var nodes = new List<ManeuverNodeData>();
            // For non-manual types this holds the computed event, and the date fields only display
            // it. Manual alarms read the fields instead, as EventSeconds shows.
            var eventUT = alarm.EventUT; // the editor's copy of the computed event
            var valid = true;

            double EventSeconds()
            {
                return alarm.Type == AlarmType.Manual ? eventAt.Seconds : eventUT;
            }

            void UpdateTimes()
            {
                // With an event at 1000 and a margin of 60, the trigger is 940; at universe time
                // 900 the readout shows 40 seconds until.
                var trigger = EventSeconds() - margin.Seconds;
                timeOf.text = "Time of: " + TimeText.Date(trigger);
                timeUntil.text = "Time until: " + TimeText.Remaining(trigger - game.UniverseModel.UniverseTime);
                apply?.SetEnabled(valid);
            }

            // Recomputes the event only for a new, non-manual alarm that was not prefilled. Edits
            // and node prefills keep their stored eventUT, and the node picker shows only for a
            // new Maneuver alarm.
            void ApplyType()
            {
                alarm.Type = (AlarmType)type.value;
                var manual = alarm.Type == AlarmType.Manual;
                var maneuver = alarm.Type == AlarmType.Maneuver;
                nodePicker.style.display = maneuver && isNew ? DisplayStyle.Flex : DisplayStyle.None;
                eventAt.SetEnabled(manual);
                valid = true;
                status.text = "";
                if (isNew && !manual && !fixedEvent)
                {
                    var now = game.UniverseModel.UniverseTime;
                    ManeuverNodeData node = null;
                    if (maneuver && nodes.Count > 0)
                    {
                        // The clamp keeps the index inside the captured list: a picker value of 3
                        // with two nodes picks index 1.
                        node = nodes[Mathf.Clamp(nodePicker.value, 0, nodes.Count - 1)];
                    }
                    // TryGet writes eventUT through its out parameter. On failure valid is false,
                    // so UpdateTimes disables Apply until a valid type or node is chosen.
                    valid = vessel != null && EventTimes.TryGet(alarm.Type, vessel, now, node, out eventUT);
                    if (valid)
                    {
                        eventAt.Seconds = eventUT;
                        alarm.NodeId = node != null ? node.NodeID.ToString("N") : "";
                        alarm.VesselId = vessel.GlobalId.Guid.ToString("N");
                    }
                    else
                    {
                        status.text = vessel == null
                            ? "No active vessel."
                            : "This event does not exist for the vessel's current orbit.";
                    }
                    // This runs on every type or node change for computed alarms and replaces
                    // whatever title was typed.
                    title.value = (vessel != null ? vessel.DisplayName + ": " : "") + EventTimes.Name(alarm.Type).ToLower();
                }
                UpdateTimes();
            }

            type.OnValueChanged += _ =>
            {
                // Choosing "Maneuver" pulls the vessel's nodes in. Capture them at THIS moment,
                // when "next" is still meaningful, before the picker changes it.
                if (isNew && type.value == (int)AlarmType.Maneuver)
                {
                    nodes = EventTimes.Nodes(vessel, game.UniverseModel.UniverseTime);
                    var labels = nodes.Count == 0
                        ? new[] { "none" }
                        : nodes.Select((n, i) => "Node " + (i + 1) + " in "
                            + TimeText.Remaining(n.Time - game.UniverseModel.UniverseTime)).ToArray();
                    nodePicker.SetChoices(0, false, labels);
                }
                ApplyType();
            };
            nodePicker.OnValueChanged += _ => ApplyType();
            eventAt.Changed += UpdateTimes;
            margin.Changed += UpdateTimes;

            // Writes every field onto the working copy only here, so Cancel or closing discards
            // all edits.
            apply = GameUi.ActionButton("Apply Changes", () =>
            {
                alarm.Title = string.IsNullOrWhiteSpace(title.value)
                    ? EventTimes.Name(alarm.Type) + " alarm"
                    : title.value;
                alarm.Notes = notes.value;
                alarm.Warp = (WarpAction)warp.value;
                alarm.Message = (MessageMode)message.value;
                alarm.PlaySound = sound.Value;
                alarm.DeleteWhenDone = deleteWhenDone.Value;
                alarm.EventUT = alarm.Type == AlarmType.Manual ? eventAt.Seconds : eventUT;
                alarm.MarginSeconds = margin.Seconds;
                // Editing an alarm into the future re-arms it, so you can postpone a node alarm.
                if (alarm.TriggerUT > game.UniverseModel.UniverseTime)
                {
                    alarm.Fired = false;
                }

                var list = AlarmyPlugin.Manager.Alarms;
                // An edited clone replaces the original at the same index, keeping its place; new
                // and prefilled alarms are appended. Anything still holding the old instance keeps
                // the unedited values.
                var index = list.FindIndex(a => a.Id == alarm.Id);
                if (index >= 0)
                {
                    list[index] = alarm;
                }
                else
                {
                    list.Add(alarm);
                }
                // Refresh returns at once if the clock window is closed, so this is harmless when
                // it isn't open.
                AlarmClockWindow.RefreshNow();
                Close();
            });

            var body = GameUi.Body();
            body.Add(type);
            body.Add(nodePicker);
            body.Add(status);
            body.Add(title);
            body.Add(notes);
            body.Add(warp);
            body.Add(message);
            body.Add(chips);
            body.Add(GameUi.WrappedLabel("Event date (year, day, hours, minutes, seconds)"));
            body.Add(eventAt);
            body.Add(GameUi.WrappedLabel("Event margin (alarm rings this long before)"));
            body.Add(margin);
            body.Add(timeOf);
            body.Add(timeUntil);
            shell.Add(body);

            var actions = new VisualElement();
            actions.AddToClassList("oab-window-actions");
            actions.Add(GameUi.ActionButton("Cancel", Close));
            actions.Add(apply);
            shell.Add(actions);

            // Runs after Apply is assigned, so the button's enabled state matches the initial
            // validity.
            ApplyType(); // a preset type arrives with its event already computed
            _window = GameUi.Show(shell, "Alarmy_AlarmEditor", false, 0f, 0f);
        }

        /// <summary>
        /// By default the event is one formatter Hour from now and the margin is 60 seconds, so the
        /// alarm rings a minute before the event.
        /// </summary>
        private static Alarm NewAlarm(GameInstance game)
        {
            var vessel = game.ViewController?.GetActiveSimVessel(true);
            return new Alarm
            {
                Title = vessel != null ? vessel.DisplayName + ": manual" : "Manual alarm",
                EventUT = game.UniverseModel.UniverseTime + KSPUtil.dateTimeFormatter.Hour,
                MarginSeconds = 60,
                VesselId = vessel?.GlobalId.Guid.ToString("N") ?? ""
            };
        }

        private static GameObject _window;
    }

    /// <summary>Pure alarm bookkeeping, independent of the game's UI so it can be self-checked.</summary>
    public class AlarmManager
    {
        /// <summary>
        /// The list is public and mutated directly by both windows, not only through Add and
        /// Remove.
        /// </summary>
        public readonly List<Alarm> Alarms = new List<Alarm>();

        public void Add(Alarm alarm)
        {
            Alarms.Add(alarm);
        }

        public bool Remove(string id)
        {
            // Returns true if any alarm with that id was removed; all matches go.
            return Alarms.RemoveAll(a => a.Id == id) > 0;
        }

        /// <summary>Alarms that just came due. Warp can jump straight past an event, so an alarm is due once
        /// the time is at or past its trigger; fired alarms whose trigger is back in the future are re-armed,
        /// so a revert brings them back.</summary>
        public List<Alarm> CheckDue(double universalTime)
        {
            // Re-arming is checked before the due test in the same pass. For example, with a
            // trigger at 90, a call at 50 clears Fired, and a later call at 95 fires it again.
            // Re-arming ignores Enabled. The result keeps list order.
            var due = new List<Alarm>();
            foreach (var alarm in Alarms)
            {
                if (alarm.Fired && universalTime < alarm.TriggerUT)
                {
                    alarm.Fired = false; // reverted before it sounded: the alarm comes back
                }
                if (alarm.Enabled && !alarm.Fired && universalTime >= alarm.TriggerUT)
                {
                    alarm.Fired = true;
                    due.Add(alarm);
                }
            }
            return due;
        }
    }

    /// <summary>Self-checks of the pure alarm logic.</summary>
    internal static class AlarmManagerChecks
    {
        /// <summary>
        /// Each check relies on the Fired state left by the previous call, so their order matters,
        /// and the first failing check throws.
        /// </summary>
        public static void Run()
        {
            var manager = new AlarmManager();
            var alarm = new Alarm { EventUT = 100, MarginSeconds = 10 };
            manager.Add(alarm);

            Check(manager.CheckDue(89).Count == 0, "not due before event minus margin");
            Check(manager.CheckDue(5000).Count == 1, "due after warp jumped past the time");
            Check(manager.CheckDue(5001).Count == 0, "fires only once");
            Check(manager.CheckDue(50).Count == 0 && !alarm.Fired, "a revert re-arms the alarm");
            Check(manager.CheckDue(95).Count == 1, "fires again after the revert");

            alarm.Enabled = false;
            // Fired is cleared so that only Enabled can stop this alarm at 5000.
            alarm.Fired = false;
            Check(manager.CheckDue(5000).Count == 0, "a disabled alarm never fires");
        }

        private static void Check(bool condition, string what)
        {
            if (!condition)
            {
                throw new InvalidOperationException("Alarmy self-check failed: " + what);
            }
        }
    }

}
