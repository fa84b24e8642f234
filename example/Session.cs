/*
 * The stand-in game around the mod: it does the loader's part (creates AlarmyPlugin, calls its
 * lifecycle, loads or starts a campaign through ModSaves) and the game's part (a universe with two
 * vessels, a maneuver node, map markers, a frame loop with time warp and pause). A person's actions
 * arrive as text lines; after each one the open windows are printed as text. It computes no event
 * time the mod computes: the ship's periapsis lies on its ascending node, so each marker's time is
 * a time to apoapsis or periapsis, or the patch end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using KSP.Game;
using KSP.Map;
using KSP.Sim;
using KSP.Sim.impl;
using KSP.Sim.Maneuver;
using KSP.UI.Binding;
using SpaceWarp2.API.SaveGameManager;
using SpaceWarp2.UI.API.Appbar;
using UitkForKsp2.Controls;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace Alarmy.Example;

/// <summary>One campaign of the stand-in game, from the mod's start to its unloading.</summary>
public sealed class Session : IDisposable
{
    public const double StartUT = 100000;
    public const double Period = 6000;
    /// <summary>Seconds of wall time, and of universe time without warp, in one frame.</summary>
    public const float FrameSeconds = 0.25f;

    public readonly GameInstance Game = new();
    public readonly AlarmyPlugin Plugin = new();
    public readonly VesselComponent Ship, Probe;
    public readonly ManeuverNodeData Node;
    public readonly Dictionary<string, Rect> Targets = new();

    private readonly PatchedConicsOrbit _orbit;
    private readonly double _periapsisUT = StartUT + 1500;
    private readonly GameObject _map;
    private readonly Dictionary<string, OrbitMarker> _markers = new();
    private readonly List<TextField> _fields = new();
    private bool _unloaded;

    /// <param name="savePath">A save file to load, or null for a new campaign.</param>
    public Session(string? savePath = null)
    {
        GameManager.Instance = new GameManager { Game = Game };
        Game.UniverseModel.UniverseTime = StartUT;
        _orbit = new PatchedConicsOrbit
        {
            eccentricity = 0.3, period = Period, argumentOfPeriapsis = 0,
            PatchEndTransition = PatchTransitionType.Escape, EndUT = StartUT + 20000
        };
        Ship = AddVessel("2f0c5d6e-0000-4000-8000-000000000001", "Kerbal X", VesselSituations.Orbiting, "Mun", _orbit);
        Probe = AddVessel("2f0c5d6e-0000-4000-8000-000000000002", "Relay Probe", VesselSituations.Escaping, "Kerbin",
            new PatchedConicsOrbit
            {
                eccentricity = 1.4, TimeToAp = double.NaN, TimeToPe = double.NaN,
                PatchEndTransition = PatchTransitionType.Escape, EndUT = StartUT + 50000
            });
        foreach (var name in new[] { "Jebediah Kerman", "Bill Kerman", "Bob Kerman" })
            Game.SessionManager.KerbalRosterManager.Kerbals.Add(new KerbalInfo(name, Ship.GlobalId));
        Game.ViewController.SetActiveVehicle(Ship, updateFocus: true);
        Node = new ManeuverNodeData { NodeID = Guid.Parse("2f0c5d6e-0000-4000-8000-0000000000a1"), Time = StartUT + 2400 };
        Ship.SimulationObject.ManeuverPlan.Nodes.Add(Node);

        _map = new GameObject("MapCanvas", typeof(RectTransform), typeof(Canvas));
        AddMarker("ap", new ApMarker(), 400, 600);
        AddMarker("pe", new PeMarker(), 800, 600);
        AddMarker("an", new AnDnMarker(), 1200, 600);
        AddMarker("dn", new AnDnMarker(), 400, 300);
        AddMarker("soi", new ExitSOIMarker(), 800, 300);
        AddGizmo(Node.NodeID, new Rect(1200, 300, 20, 20));
        Mouse.current.WarpCursorPosition(new Vector2(0, 0));

        Plugin.OnPreInitialized();
        Plugin.OnInitialized();
        Plugin.OnPostInitialized();
        if (savePath != null)
            ModSaves.LoadGame(savePath);
        else
            ModSaves.NewCampaign();
        Plugin.OnCampaignLoaded();
        Frame();
    }

    private VesselComponent AddVessel(string id, string name, VesselSituations situation, string body, IKeplerPatch orbit)
    {
        var vessel = new VesselComponent
        {
            GlobalId = new IGGuid(Guid.Parse(id)), DisplayName = name, Situation = situation,
            mainBody = new CelestialBodyComponent { bodyName = body }, Orbit = orbit
        };
        Game.UniverseModel.Vessels.Add(vessel);
        return vessel;
    }

    /// <summary>A marker as the map builds it: its active part holds an icon, the only child with a size.</summary>
    private void AddMarker(string name, OrbitMarker orbitMarker, float x, float y)
    {
        var line = new GameObject(name, typeof(RectTransform), typeof(Map3DOrbitalMarker));
        line.transform.SetParent(_map.transform);
        var active = Child(line, "Active");
        Child(active.gameObject, "Icon").rect = Targets[name] = new Rect(x, y, 20, 20);
        var marker = line.GetComponent<Map3DOrbitalMarker>();
        marker.IsDisplayed = true;
        marker.ActiveRectTransform = active;
        marker.OrbitMarker = _markers[name] = orbitMarker;
        marker.AssociatedObjectID = Ship.GlobalId;
    }

    /// <summary>A collapsed gizmo of a node, its idle view at the given place; the menu view is closed.</summary>
    public MapManeuverGizmo AddGizmo(Guid nodeId, Rect at)
    {
        var root = new GameObject("Gizmo", typeof(RectTransform), typeof(MapManeuverGizmo));
        root.transform.SetParent(_map.transform);
        var gizmo = root.GetComponent<MapManeuverGizmo>();
        gizmo.DataID = new IGGuid(nodeId);
        gizmo.State = ManeuverGizmoState.CollapsedIdle;
        var collapsed = Child(root, "Collapsed").gameObject.AddComponent<MapManeuverGizmo2DCollapsed>();
        collapsed.Idle = Child(collapsed.gameObject, "Idle").gameObject;
        collapsed.Menu = Child(collapsed.gameObject, "Menu").gameObject;
        Child(collapsed.Idle, "Center").rect = at;
        Child(collapsed.Menu, "Center").rect = new Rect(at.x, at.y - 40, 80, 40);
        collapsed.Menu.SetActive(false);
        Targets["node"] = at;
        return gizmo;
    }

    private static RectTransform Child(GameObject parent, string name)
    {
        var child = new GameObject(name, typeof(RectTransform));
        child.transform.SetParent(parent.transform);
        return (RectTransform)child.transform;
    }

    /// <summary>
    /// One frame: a warp that reached its target ends, universe time moves on (halfway to a
    /// warp's target, at least a minute; held while paused), the orbit follows, then the engine
    /// updates the live objects and the UI schedule.
    /// </summary>
    public void Frame()
    {
        var universe = Game.UniverseModel;
        var view = Game.ViewController;
        if (view.TimeWarp.WarpTarget is { } reached && universe.UniverseTime >= reached)
            view.TimeWarp.StopTimeWarp(stopWarpRate: true);
        if (!view.IsPaused)
            universe.UniverseTime = view.TimeWarp.WarpTarget is { } target
                ? Math.Min(target, universe.UniverseTime + Math.Max((target - universe.UniverseTime) / 2, 60))
                : universe.UniverseTime + FrameSeconds;
        var now = universe.UniverseTime;
        _orbit.TimeToPe = Wrap(_periapsisUT - now);
        _orbit.TimeToAp = Wrap(_periapsisUT + Period / 2 - now);
        _markers["ap"].UniversalTime = _markers["dn"].UniversalTime = now + _orbit.TimeToAp;
        _markers["pe"].UniversalTime = _markers["an"].UniversalTime = now + _orbit.TimeToPe;
        _markers["soi"].UniversalTime = _orbit.EndUT;
        EngineLoop.Frame(FrameSeconds);
    }

    private static double Wrap(double seconds) => seconds - Math.Floor(seconds / Period) * Period;

    /// <summary>Does one action typed by a person, then returns the screen.</summary>
    public string Do(string line)
    {
        var words = line.Trim().Split(' ', 2);
        var rest = words.Length > 1 ? words[1].Trim() : "";
        string? note;
        try
        {
            note = words[0] switch
            {
                "" => null,
                "appbar" => ClickAppBar(),
                "click" => Click(rest),
                "row" => Row(int.Parse(rest)),
                "type" => Type(rest),
                "pick" => Pick(rest),
                "wait" => Pass((int)(double.Parse(rest) / FrameSeconds)),
                "warp" => Warp(double.Parse(rest)),
                "revert" => Revert(double.Parse(rest)),
                "resume" => Resume(),
                "hover" => Hover(rest),
                "move" => MoveNode(double.Parse(rest)),
                "vessel" => SwitchVessel(rest),
                "destroy" => DestroyVessel(rest),
                "save" => Save(rest),
                _ => "Unknown action: " + words[0]
            };
        }
        catch (FormatException)
        {
            note = "Not a number: " + rest;
        }
        // Waiting and warping run their own frames.
        if (words[0] is not ("wait" or "warp"))
            Frame();
        return (note != null ? note + "\n" : "") + Render();
    }

    private static string ClickAppBar()
    {
        Appbar.Buttons.First().Click();
        return null;
    }

    /// <summary>"text" or "text #n": the n-th button showing that text or tooltip, newest window first.</summary>
    private string Click(string what)
    {
        var hash = what.LastIndexOf(" #", StringComparison.Ordinal);
        var nth = hash > 0 ? int.Parse(what[(hash + 2)..]) : 1;
        var text = hash > 0 ? what[..hash] : what;
        var button = Windows().Reverse().SelectMany(w => Shown(w.rootVisualElement)).OfType<Button>()
            .Where(b => string.Equals(Caption(b), text, StringComparison.OrdinalIgnoreCase)).Skip(nth - 1).FirstOrDefault();
        if (button == null)
            return "No button: " + what;
        if (!button.enabledInHierarchy)
            return $"[{Caption(button)}] is disabled";
        button.SendEvent(new ClickEvent());
        return null;
    }

    private string Row(int n)
    {
        var rows = Windows().Where(w => w.name == "Alarmy_AlarmClock")
            .SelectMany(w => Shown(w.rootVisualElement)).OfType<ScrollView>().SelectMany(l => l.Children()).ToList();
        if (n < 1 || n > rows.Count)
            return "No row " + n;
        rows[n - 1].SendEvent(new ClickEvent());
        return null;
    }

    /// <summary>"n text": replaces the text of the field shown as {n}.</summary>
    private string Type(string what)
    {
        var words = what.Split(' ', 2);
        var n = int.Parse(words[0]);
        if (n < 1 || n > _fields.Count)
            return "No field {" + n + "}";
        if (!_fields[n - 1].enabledInHierarchy)
            return "Field {" + n + "} is disabled";
        _fields[n - 1].value = words.Length > 1 ? words[1] : "";
        return null;
    }

    /// <summary>"label = choice": the choice is named in full or by its start.</summary>
    private string Pick(string what)
    {
        var parts = what.Split('=', 2);
        var label = parts[0].Trim();
        var choice = parts.Length > 1 ? parts[1].Trim() : "";
        var selector = Windows().Reverse().SelectMany(w => Shown(w.rootVisualElement)).OfType<Selector>()
            .FirstOrDefault(s => string.Equals(s.label, label, StringComparison.OrdinalIgnoreCase));
        if (selector == null)
            return "No selector: " + label;
        if (!selector.enabledInHierarchy)
            return label + " is disabled";
        var index = Array.FindIndex(selector.choices, c => string.Equals(c, choice, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
            index = Array.FindIndex(selector.choices, c => c.StartsWith(choice, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
            return $"{label} has no choice {choice}";
        selector.value = index;
        return null;
    }

    private string Pass(int frames)
    {
        for (var i = 0; i < frames; i++)
            Frame();
        return null;
    }

    /// <summary>The game's own warp, ahead by the given seconds; frames run until it ends or the game pauses.</summary>
    private string Warp(double seconds)
    {
        var view = Game.ViewController;
        view.TimeWarp.WarpTo(Game.UniverseModel.UniverseTime + seconds, 1f, 10f);
        while (view.TimeWarp.WarpTarget != null && !view.IsPaused)
            Frame();
        return null;
    }

    /// <summary>Loads an earlier state of the universe, as a quicksave would.</summary>
    private string Revert(double seconds)
    {
        Game.UniverseModel.UniverseTime -= seconds;
        return null;
    }

    private string Resume()
    {
        Game.ViewController.SetPause(isPaused: false);
        return null;
    }

    private string Hover(string target)
    {
        if (target != "none" && !Targets.ContainsKey(target))
            return "Hover one of: none, " + string.Join(", ", Targets.Keys);
        var at = target == "none" ? new Rect() : Targets[target];
        Mouse.current.WarpCursorPosition(new Vector2(at.x + at.width / 2, at.y + at.height / 2));
        return null;
    }

    private string MoveNode(double seconds)
    {
        Node.Time += seconds;
        return null;
    }

    private string SwitchVessel(string name)
    {
        var vessel = Game.UniverseModel.Vessels.FirstOrDefault(v => v.DisplayName == name);
        if (vessel == null && name != "none")
            return "No vessel: " + name;
        Game.ViewController.SetActiveVehicle(vessel, updateFocus: true);
        return null;
    }

    /// <summary>The vessel leaves the universe (destroyed or recovered), and so stops being the active one.</summary>
    private string DestroyVessel(string name)
    {
        var vessel = Game.UniverseModel.Vessels.FirstOrDefault(v => v.DisplayName == name);
        if (vessel == null)
            return "No vessel: " + name;
        Game.UniverseModel.Vessels.Remove(vessel);
        if (Game.ViewController.GetActiveSimVessel() == vessel)
            Game.ViewController.SetActiveVehicle(null, updateFocus: true);
        return name + " is gone";
    }

    private static string Save(string path)
    {
        ModSaves.SaveGame(path);
        return "Saved to " + path;
    }

    /// <summary>The loader unloads the campaign; returns the screen after it.</summary>
    public string Unload()
    {
        if (!_unloaded)
            Plugin.OnCampaignUnloading();
        _unloaded = true;
        return "Campaign unloaded\n" + Render();
    }

    /// <summary>Unloads, then the game leaves its scene: the map and any window still open go.</summary>
    public void Dispose()
    {
        Unload();
        foreach (var window in Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
            Object.Destroy(window.gameObject);
        Object.Destroy(_map);
    }

    /// <summary>Shown windows, oldest first.</summary>
    public static IEnumerable<UIDocument> Windows() =>
        Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None).Where(w => w.rootVisualElement.style.display != DisplayStyle.None);

    private static IEnumerable<VisualElement> Shown(VisualElement element) =>
        element.style.display == DisplayStyle.None
            ? []
            : element.Children().SelectMany(Shown).Prepend(element);

    private static string Caption(Button button) => button.text.Length > 0 ? button.text : button.tooltip;

    /// <summary>
    /// The status line, the app bar, then each window with content: one line per element, a row
    /// on one line ("&gt;" marks a highlighted row), fields numbered {n} for "type".
    /// </summary>
    public string Render()
    {
        var view = Game.ViewController;
        var text = new StringBuilder($"UT {Game.UniverseModel.UniverseTime:0.##} | active: {view.GetActiveSimVessel()?.DisplayName ?? "none"}"
            + $" | warp: {(view.TimeWarp.WarpTarget is { } target ? $"to {target:0.##}" : "off")}{(view.IsPaused ? " | PAUSED" : "")}\n");
        foreach (var button in Appbar.Buttons)
            text.Append($"App bar: [{button.Text}] {(button.State ? "on" : "off")}\n");
        _fields.Clear();
        foreach (var window in Windows())
        {
            var lines = new List<string>();
            Write(window.rootVisualElement, lines);
            if (lines.Count > 0)
                text.Append($"== {window.name} ==\n").AppendJoin("", lines.Select(l => "  " + l + "\n"));
        }
        return text.ToString().TrimEnd();
    }

    private void Write(VisualElement element, List<string> lines)
    {
        if (element.style.display == DisplayStyle.None)
            return;
        var token = Token(element);
        if (token == null && element.style.flexDirection == FlexDirection.Row)
        {
            var parts = Shown(element).Select(Token).Where(t => !string.IsNullOrEmpty(t)).ToList();
            token = (element.style.backgroundColor.value != null ? "> " : "") + string.Join("  ", parts);
        }
        if (token == null)
        {
            foreach (var child in element.Children())
                Write(child, lines);
        }
        else if (token.Length > 0)
        {
            lines.Add(token.Replace("\n", "\n    "));
        }
    }

    private string? Token(VisualElement element)
    {
        var disabled = element.enabledInHierarchy ? "" : " (disabled)";
        switch (element)
        {
            case Button button:
                return $"[{Caption(button)}]{(button.style.borderTopColor.value != null ? " (on)" : "")}{disabled}";
            case Label label:
                return label.text;
            case TextField field:
                _fields.Add(field);
                return $"{field.label} {{{_fields.Count}}} {field.value}{disabled}".TrimStart();
            case Selector selector:
                var chosen = selector.value >= 0 && selector.value < selector.choices.Length ? selector.choices[selector.value] : "?";
                return $"{selector.label}: <{chosen}> of {string.Join(" | ", selector.choices)}{disabled}";
            default:
                return null;
        }
    }
}
