/*
 * Shows a small clock button beside the map marker or collapsed maneuver gizmo under the mouse,
 * and turns a click on it into a prefilled alarm opened in the alarm editor. Update runs every
 * frame. It rescans the scene for markers and gizmos at most four times a second, keeps the
 * current target while the mouse is on the button, and otherwise hit-tests screen rectangles, then
 * places or hides the button. The button lives in one UI Toolkit window, created on first
 * placement and destroyed in Dispose. OnClick builds the Alarm either from the marker's type or by
 * matching the gizmo to a maneuver node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KSP.Game;
using KSP.Map;
using KSP.Sim.impl;
using KSP.UI.Binding;
using UitkForKsp2.API;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace Alarmy;

/// <summary>
///     A click-through "create alarm" button over the map's orbital points. The map exposes no mouse
///     event on its markers, so hovering one is what opens it and a UI Toolkit button sits on top.
/// </summary>
public class MarkerAlarmButton
{
    /// <summary>
    /// Side of the square button: used as its style size and as the screen-space size of the hover
    /// area kept in _iconScreenRect.
    /// </summary>
    private const float IconSize = 26f;

    /// <summary>
    ///     The orbital points with an obvious alarm: apoapsis, periapsis, nodes and SOI crossings.
    /// </summary>
    private static readonly HashSet<string> Supported = new()
    {
        nameof(ApMarker),
        nameof(PeMarker),
        nameof(AnDnMarker),
        nameof(EnterSOIMarker),
        nameof(ExitSOIMarker)
    };

    /// <summary>
    /// Results of the last scene scan; objects can be destroyed between scans, so FindHovered
    /// checks each entry for null.
    /// </summary>
    private KSP.Map.Map3DOrbitalMarker[] _markers = [];
    private MapManeuverGizmo[] _gizmos = [];
    private float _nextScan;
    /// <summary>
    /// Marker or gizmo the button is placed for; null while hidden.
    /// </summary>
    private Component _target;
    /// <summary>
    /// Button area in Input System screen coordinates (origin bottom-left), so moving onto the
    /// button does not count as leaving the target.
    /// </summary>
    private Rect _iconScreenRect;
    /// <summary>
    /// Grace deadline, 0.25 s after the last frame on a target, long enough to cross the 2-pixel
    /// gap to the button.
    /// </summary>
    private float _hideAt;
    private bool _visible;
    private GameObject _window;
    private VisualElement _root;

    public void Update()
    {
        var mouse = Mouse.current;
        // With no mouse present nothing is updated, not even hiding.
        if (mouse == null) return;
        var at = mouse.position.ReadValue();

        // FindObjectsByType searches the whole scene, so it is throttled; unscaled time keeps the
        // rescans going while the game is paused.
        if (Time.unscaledTime >= _nextScan)
        {
            _markers = Object.FindObjectsByType<KSP.Map.Map3DOrbitalMarker>(FindObjectsSortMode.None);
            _gizmos = Object.FindObjectsByType<MapManeuverGizmo>(FindObjectsSortMode.None);
            _nextScan = Time.unscaledTime + 0.25f;
        }

        // While the pointer is on the button the current target is kept without hit-testing, so
        // the click can land; otherwise markers are tested before gizmos.
        var hovered = _visible && _target != null && _iconScreenRect.Contains(at) ? _target : FindHovered(at);
        if (hovered != null)
        {
            _hideAt = Time.unscaledTime + 0.25f;
            // Place runs on every frame the target is hovered, so the button follows the marker as
            // the map moves.
            Place(hovered);
            return;
        }

        // Unity's == null is also true for a destroyed target, which hides the button at once
        // instead of waiting for the deadline.
        if (_visible && (_target == null || Time.unscaledTime > _hideAt)) Hide();
    }

    public void Dispose()
    {
        if (_window != null) Object.Destroy(_window);
        _window = null;
    }

    private Component FindHovered(Vector2 mouse)
    {
        foreach (var marker in _markers)
        {
            if (marker == null || !marker.IsDisplayed) continue;
            var rect = marker.ActiveRectTransform;
            if (rect == null || !rect.gameObject.activeInHierarchy) continue;
            // Matching is by the orbit marker's class name against Supported, so subclasses with
            // other names are skipped.
            if (marker.OrbitMarker == null || !Supported.Contains(marker.OrbitMarker.GetType().Name)) continue;

            // The marker already showing the button is tested with its parent's wider bounds, so
            // the hover area grows once shown and the button does not flicker at the edge.
            if (TargetRect(marker, marker == _target && _visible).Contains(mouse)) return marker;
        }

        foreach (var gizmo in _gizmos)
        {
            if (gizmo == null || !gizmo.isActiveAndEnabled || !IsCollapsed(gizmo)) continue;
            if (TargetRect(gizmo, false).Contains(mouse)) return gizmo;
        }

        return null;
    }

    /// <summary>
    ///     Only a collapsed gizmo gets the button; an expanded one is left alone.
    /// </summary>
    private static bool IsCollapsed(MapManeuverGizmo gizmo)
    {
        var state = gizmo.GetCurrentState();
        return state == ManeuverGizmoState.CollapsedIdle || state == ManeuverGizmoState.CollapsedMenu;
    }

    /// <summary>
    /// Returns a zero-width rect when nothing is visible; callers test width &lt;= 0 for that.
    /// </summary>
    private static Rect TargetRect(Component target, bool wholeMarker)
    {
        if (target is KSP.Map.Map3DOrbitalMarker marker)
        {
            var rect = marker.ActiveRectTransform;
            // For the whole marker, its parent's bounds are used rather than only the active part.
            if (wholeMarker && rect.parent is RectTransform line) rect = line;
            return ScreenRect(rect);
        }

        // Between its two views. The menu only exists once clicked open.
        var collapsed = ((MapManeuverGizmo)target).GetComponentInChildren<MapManeuverGizmo2DCollapsed>();
        if (collapsed == null) return default;
        var bounds = Union(CenterRect(collapsed.Idle.transform), CenterRect(collapsed.Menu.transform));
        if (bounds.width <= 0) return default;
        const float Reach = 8f;
        // Pads the gizmo by 8 pixels per side, e.g. bounds spanning x 100 to 140 become 92 to 148.
        return Rect.MinMaxRect(bounds.xMin - Reach, bounds.yMin - Reach, bounds.xMax + Reach, bounds.yMax + Reach);
    }

    private static Rect CenterRect(Transform view)
    {
        return ScreenRect(view.Find("Center") as RectTransform);
    }

    private static Rect Union(Rect a, Rect b)
    {
        // An empty side is dropped so the union is not stretched toward the origin.
        if (a.width <= 0) return b;
        if (b.width <= 0) return a;
        return Rect.MinMaxRect(Mathf.Min(a.xMin, b.xMin), Mathf.Min(a.yMin, b.yMin),
            Mathf.Max(a.xMax, b.xMax), Mathf.Max(a.yMax, b.yMax));
    }

    /// <summary>
    /// Scratch buffers shared by every ScreenRect call, so the per-frame hit tests do not allocate.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];
    private static readonly List<RectTransform> Children = new();

    private static Rect ScreenRect(RectTransform root)
    {
        if (root == null || !root.gameObject.activeInHierarchy) return default;

        var canvas = root.GetComponentInParent<Canvas>();
        // Overlay canvases map world corners straight to screen, which WorldToScreenPoint does
        // with a null camera; other render modes need the canvas camera.
        var camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        var min = new Vector2(float.MaxValue, float.MaxValue);
        var max = new Vector2(float.MinValue, float.MinValue);

        // Scene markers have no explicit size, so their own RectTransform.rect is empty. The visible
        // bounds are those of their children.
        root.GetComponentsInChildren(false, Children);
        foreach (var rect in Children)
        {
            if (rect.rect.width <= 0 || rect.rect.height <= 0) continue;
            rect.GetWorldCorners(Corners);
            for (var i = 0; i < 4; i++)
            {
                var corner = RectTransformUtility.WorldToScreenPoint(camera, Corners[i]);
                min = Vector2.Min(min, corner);
                max = Vector2.Max(max, corner);
            }
        }

        // If no child had area, min stays at MaxValue, max.x < min.x holds, and an empty rect is
        // returned.
        return max.x < min.x ? default : Rect.MinMaxRect(min.x, min.y, max.x, max.y);
    }

    private void Place(Component target)
    {
        EnsureWindow();
        // The panel is null until the window is attached; placement waits for a later frame.
        if (_root.panel == null) return;
        var rect = TargetRect(target, true);
        if (rect.width <= 0) return;

        // Screen space, top-left at the marker's upper right.
        var x = rect.xMax + 2f;
        // Flips to the left side near the right screen edge: with a 1920-wide screen and rect.xMax
        // 1900, x would be 1902 and 1902 + 26 > 1920, so x becomes rect.xMin - 28.
        if (x + IconSize > Screen.width) x = rect.xMin - 2f - IconSize;
        // yMax is the visual top in bottom-left screen space, so the icon rect spans yMax - 26 to
        // yMax and its top lines up with the target's.
        var top = rect.yMax;
        _iconScreenRect = new Rect(x, top - IconSize, IconSize, IconSize);
        // The y is flipped to a top-down coordinate before conversion into panel space.
        var panel = RuntimePanelUtils.ScreenToPanel(_root.panel,
            new Vector2(x, Screen.height - top));

        _root.style.left = panel.x;
        _root.style.top = panel.y;
        _root.style.display = DisplayStyle.Flex;
        _target = target;
        _visible = true;
    }

    private void Hide()
    {
        if (_root != null) _root.style.display = DisplayStyle.None;
        _visible = false;
        _target = null;
    }

    private void EnsureWindow()
    {
        // Only one window is ever built; Dispose clears _window so a later call builds it again.
        if (_window != null) return;

        _root = new VisualElement();
        _root.style.position = Position.Absolute;
        _root.style.width = IconSize;
        _root.style.height = IconSize;
        _root.style.display = DisplayStyle.None;

        // A dark fill keeps the icon readable.
        var button = new Button(OnClick) { tooltip = "Create alarm" };
        button.style.width = IconSize;
        button.style.height = IconSize;
        button.style.paddingLeft = button.style.paddingRight =
            button.style.paddingTop = button.style.paddingBottom = 0;
        button.style.marginLeft = button.style.marginRight =
            button.style.marginTop = button.style.marginBottom = 0;
        button.style.backgroundColor = new Color(0.1f, 0.12f, 0.16f, 0.95f);
        button.style.backgroundImage = new StyleBackground(ClockIcon.Create());
        _root.Add(button);

        var options = WindowOptions.Default;
        // Fixed id for the UitkForKsp2 window.
        options.WindowId = nameof(Alarmy) + "_MarkerButton";
        // Not a dismissable window and not movable; it is destroyed in Dispose.
        options.IsHidingEnabled = false;
        var move = MoveOptions.Default;
        move.IsMovingEnabled = false;
        options.MoveOptions = move;
        _window = Window.Create(options, _root).gameObject;
    }

    private void OnClick()
    {
        var game = GameManager.Instance?.Game;
        // The target is copied first because Hide clears _target.
        var target = _target;
        Hide();
        if (game?.UniverseModel == null || target == null) return;

        var alarm = target is KSP.Map.Map3DOrbitalMarker marker
            ? AlarmFromMarker(game, marker)
            : AlarmFromGizmo(game, (MapManeuverGizmo)target);
        if (alarm != null)
            AlarmEditorWindow.Open(null, alarm);
        else
            AlarmyPlugin.Log.LogWarning("Alarmy: could not make an alarm from " + target.name);
    }

    private static Alarm AlarmFromGizmo(GameInstance game, MapManeuverGizmo gizmo)
    {
        // Maneuver nodes are looked up in the active vessel's plan only.
        var vessel = game.ViewController?.GetActiveSimVessel();
        var plan = vessel?.SimulationObject?.ManeuverPlan;
        if (plan == null) return null;

        var nodes = plan.GetNodes().ToList();
        // A gizmo's DataID is the node's NodeID; both are compared without dashes.
        var id = gizmo.DataID.ToString().Replace("-", "").ToLowerInvariant();
        var node = nodes.FirstOrDefault(n => n.NodeID.ToString("N") == id);
        var how = "same id";
        // Fallbacks: a lone node is taken as is; with several, the gizmo's sibling position picks
        // the node.
        if (node == null && nodes.Count == 1)
        {
            node = nodes[0];
            how = "only node";
        }
        else if (node == null)
        {
            // The map keeps each gizmo in the same sibling slot as its node in the manager's list,
            // so if the id ever stops lining up, order is still right while the counts match.
            var ordered = Object.FindObjectsByType<MapManeuverGizmo>(FindObjectsSortMode.None)
                .OrderBy(g => g.transform.GetSiblingIndex()).ToList();
            var index = ordered.IndexOf(gizmo);
            if (ordered.Count == nodes.Count && index >= 0) node = nodes[index];
            // If the gizmo is no longer in the scene, index is -1, the log reads "by order (0 of
            // n)" and no node is chosen.
            how = $"by order ({index + 1} of {nodes.Count})";
        }

        AlarmyPlugin.Log.LogInfo("Alarmy: maneuver gizmo matched to its node: " + (node != null ? how : "no match"));
        if (node == null) return null;

        return new Alarm
        {
            Type = AlarmType.Maneuver,
            Title = vessel.DisplayName + ": maneuver",
            EventUT = node.Time,
            NodeId = node.NodeID.ToString("N"),
            MarginSeconds = 60,
            VesselId = vessel.GlobalId.Guid.ToString("N")
        };
    }

    private static Alarm AlarmFromMarker(GameInstance game, KSP.Map.Map3DOrbitalMarker marker)
    {
        var orbitMarker = marker.OrbitMarker;
        if (orbitMarker == null) return null;

        // The marker's own object is tried first; if no vessel is found for it, the active vessel
        // is used.
        var vessel = game.UniverseModel.FindVesselComponent(marker.AssociatedObjectID)
                     ?? game.ViewController?.GetActiveSimVessel();
        if (vessel == null) return null;

        var type = orbitMarker.GetType().Name switch
        {
            nameof(ApMarker) => AlarmType.Apoapsis,
            nameof(PeMarker) => AlarmType.Periapsis,
            nameof(EnterSOIMarker) or nameof(ExitSOIMarker) => AlarmType.SoiChange,
            // One marker class serves both plane nodes; the one nearer in time to the marker is
            // whichever was hovered.
            nameof(AnDnMarker) => NearerNode(vessel, game.UniverseModel.UniverseTime, orbitMarker.UniversalTime),
            _ => AlarmType.Manual
        };
        // Manual here means the marker class was not recognised, so no alarm is made.
        if (type == AlarmType.Manual) return null;

        return new Alarm
        {
            Type = type,
            Title = vessel.DisplayName + ": " + EventTimes.Name(type).ToLower(),
            EventUT = orbitMarker.UniversalTime,
            MarginSeconds = 60,
            VesselId = vessel.GlobalId.Guid.ToString("N")
        };
    }

    /// <summary>
    /// Asks for the next ascending and descending node times after now and returns the one nearer
    /// the marker's time; ties go to ascending. E.g. marker at 5000, AN at 5020, DN at 8000 gives
    /// AscendingNode.
    /// </summary>
    private static AlarmType NearerNode(VesselComponent vessel, double now, double markerUT)
    {
        EventTimes.TryGet(AlarmType.AscendingNode, vessel, now, null, out var an);
        EventTimes.TryGet(AlarmType.DescendingNode, vessel, now, null, out var dn);
        return Math.Abs(an - markerUT) <= Math.Abs(dn - markerUT) ? AlarmType.AscendingNode : AlarmType.DescendingNode;
    }
}
