/*
 * Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): a tree of elements with an inline
 * style, a class list, an enabled state and event callbacks, and the few controls src/ builds. It
 * draws nothing and has no layout. A UIDocument shows a root on the one stand-in panel until it is
 * destroyed, and each frame the elements under a shown root run their scheduled items. A click is
 * sent to the element itself only (no bubbling), and a disabled element ignores it, as in Unity.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements;

public enum FlexDirection { Column, Row }
public enum Align { Auto, Center }
public enum DisplayStyle { Flex, None }
public enum Position { Relative, Absolute }
public enum WhiteSpace { NoWrap, Normal }
public enum PickingMode { Position, Ignore }
public enum StyleKeyword { Null }

/// <summary>A colour, or no inline colour at all (StyleKeyword.Null).</summary>
public readonly struct StyleColor
{
    public readonly Color? value;

    private StyleColor(Color? value) => this.value = value;

    public static implicit operator StyleColor(Color color) => new(color);
    public static implicit operator StyleColor(StyleKeyword keyword) => new(null);
}

public readonly struct StyleBackground(Texture2D texture)
{
    public readonly Texture2D texture = texture;
}

/// <summary>The inline style values src/ sets; lengths are plain pixels.</summary>
public sealed class InlineStyle
{
    public float width, height, minWidth, minHeight, left, top, flexGrow;
    public float marginTop, marginBottom, marginLeft, marginRight, paddingTop, paddingBottom, paddingLeft, paddingRight;
    public FlexDirection flexDirection;
    public Align alignItems;
    public DisplayStyle display;
    public Position position;
    public WhiteSpace whiteSpace;
    public StyleColor color, backgroundColor, borderTopColor, borderBottomColor, borderLeftColor, borderRightColor;
    public StyleBackground backgroundImage;
}

public class ClickEvent { }

public class ChangeEvent<T> { }

public delegate void EventCallback<in T>(T evt);

public interface IPanel { }

public class VisualElement
{
    private readonly List<VisualElement> _children = new();
    private readonly List<Delegate> _callbacks = new();
    private readonly List<string> _classes = new();
    private VisualElementScheduler _schedule;
    internal IPanel AttachedPanel;

    public string name { get; set; } = "";
    public string tooltip { get; set; } = "";
    public PickingMode pickingMode { get; set; }
    public InlineStyle style { get; } = new();
    public VisualElement parent { get; private set; }

    /// <summary>Set while the element is under a shown window's root.</summary>
    public IPanel panel => AttachedPanel ?? parent?.panel;

    public bool enabledSelf { get; private set; } = true;
    public bool enabledInHierarchy => enabledSelf && (parent?.enabledInHierarchy ?? true);
    public VisualElementScheduler schedule => _schedule ??= new();

    public IEnumerable<VisualElement> Children() => _children;

    public void Add(VisualElement child)
    {
        child.parent?._children.Remove(child);
        child.parent = this;
        _children.Add(child);
    }

    public void Clear()
    {
        foreach (var child in _children)
            child.parent = null;
        _children.Clear();
    }

    public void AddToClassList(string className) => _classes.Add(className);

    public void SetEnabled(bool value) => enabledSelf = value;

    public void RegisterCallback<T>(EventCallback<T> callback) => _callbacks.Add(callback);

    /// <summary>Delivers an event from the person; a disabled element gets none.</summary>
    public void SendEvent<T>(T evt)
    {
        if (enabledInHierarchy)
            Dispatch(evt);
    }

    internal void Dispatch<T>(T evt)
    {
        foreach (var callback in _callbacks.OfType<EventCallback<T>>().ToList())
            callback(evt);
    }

    internal void RunSchedule(float now)
    {
        _schedule?.Run(now);
        foreach (var child in _children.ToList())
            child.RunSchedule(now);
    }
}

public sealed class VisualElementScheduler
{
    private readonly List<ScheduledItem> _items = new();

    /// <summary>Runs on the next frame, then every interval if Every is called.</summary>
    public ScheduledItem Execute(Action action)
    {
        var item = new ScheduledItem(action, Time.unscaledTime);
        _items.Add(item);
        return item;
    }

    internal void Run(float now)
    {
        foreach (var item in _items.Where(i => now >= i.NextAt).ToList())
        {
            item.Action();
            if (item.IntervalMs < 0)
                _items.Remove(item);
            else
                item.NextAt = now + item.IntervalMs / 1000f;
        }
    }
}

public sealed class ScheduledItem(Action action, float nextAt)
{
    internal readonly Action Action = action;
    internal float NextAt = nextAt;
    internal long IntervalMs = -1;

    public ScheduledItem Every(long intervalMs)
    {
        IntervalMs = intervalMs;
        return this;
    }
}

public class TextElement : VisualElement
{
    public string text { get; set; } = "";
}

public class Label : TextElement
{
    public Label() { }

    public Label(string text) => this.text = text;
}

public class Button : TextElement
{
    public event Action clicked;

    public Button() => RegisterCallback<ClickEvent>(_ => clicked?.Invoke());

    public Button(Action clickEvent) : this() => clicked += clickEvent;
}

public class TextField : VisualElement
{
    private string _value = "";

    public TextField() { }

    public TextField(string label) => this.label = label;

    public string label { get; set; } = "";
    public bool multiline { get; set; }

    /// <summary>A new value raises the change callbacks.</summary>
    public string value
    {
        get => _value;
        set
        {
            if (_value == value) return;
            _value = value;
            Dispatch(new ChangeEvent<string>());
        }
    }

    public void SetValueWithoutNotify(string newValue) => _value = newValue;

    public void RegisterValueChangedCallback(EventCallback<ChangeEvent<string>> callback) => RegisterCallback(callback);
}

public class ScrollView : VisualElement { }

public static class RuntimePanelUtils
{
    /// <summary>The stand-in panel covers the screen at scale one, so positions are kept.</summary>
    public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) => screenPosition;
}

/// <summary>Shows one root element on the stand-in panel while its GameObject lives.</summary>
public class UIDocument : MonoBehaviour
{
    private sealed class RuntimePanel : IPanel { }

    private static readonly IPanel Panel = new RuntimePanel();

    public VisualElement rootVisualElement { get; private set; }

    internal void Show(VisualElement root)
    {
        rootVisualElement = root;
        root.AttachedPanel = Panel;
    }

    private void OnDestroy() => rootVisualElement.AttachedPanel = null;

    internal static void RunSchedules()
    {
        foreach (var document in FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
            document.rootVisualElement.RunSchedule(Time.unscaledTime);
    }
}
