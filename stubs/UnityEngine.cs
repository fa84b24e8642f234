/*
 * Stand-in for the Unity engine's core (UnityEngine), which no registry serves: objects that live
 * until destroyed, GameObjects with components in a transform tree, and the math and texture types
 * that src/ calls. It has no renderer and no layout: a RectTransform keeps its rect in screen
 * space. EngineLoop plays the engine's frame for the host program (example/): it calls every live
 * MonoBehaviour's Update, then runs the UI Toolkit schedule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.UIElements;

namespace UnityEngine;

/// <summary>Anything the engine owns. As in Unity, == null is also true once it is destroyed.</summary>
public class Object
{
    private static readonly List<Object> Live = new();
    private bool _destroyed;

    protected Object() => Live.Add(this);

    public virtual string name { get; set; } = "";

    /// <summary>Destroys at once; a GameObject takes its components and children with it.</summary>
    public static void Destroy(Object obj)
    {
        if (obj == null) return;
        obj._destroyed = true;
        Live.Remove(obj);
        obj.OnDestroyed();
    }

    private protected virtual void OnDestroyed() { }

    /// <summary>The stand-in has one scene that is never unloaded, so every object already survives.</summary>
    public static void DontDestroyOnLoad(Object target) { }

    /// <summary>Live objects of the type, in creation order; components of inactive objects are left out.</summary>
    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
        Live.OfType<T>().Where(o => o is not Component c || c.gameObject.activeInHierarchy).ToArray();

    private static bool Dead(Object o) => o is null || o._destroyed;

    public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);

    public static bool operator !=(Object a, Object b) => !(a == b);

    public override bool Equals(object other) => other is Object o && this == o;

    public override int GetHashCode() => base.GetHashCode();
}

public sealed class GameObject : Object
{
    private readonly List<Component> _components = new();
    private bool _active = true;

    /// <summary>Gets a Transform first, unless a Transform type such as RectTransform is among the components.</summary>
    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        if (!components.Any(typeof(Transform).IsAssignableFrom))
            AddComponent(typeof(Transform));
        foreach (var type in components)
            AddComponent(type);
    }

    public Transform transform => _components.OfType<Transform>().First();

    public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value) => _active = value;

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

    private Component AddComponent(Type type)
    {
        var component = (Component)Activator.CreateInstance(type, true)!;
        component.gameObject = this;
        _components.Add(component);
        return component;
    }

    private protected override void OnDestroyed()
    {
        foreach (var child in transform.Children.ToList())
            Destroy(child.gameObject);
        transform.SetParent(null);
        foreach (var component in _components.ToList())
            Destroy(component);
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }

    public Transform transform => gameObject.transform;

    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T GetComponentInChildren<T>() => InChildren<T>(transform, false).FirstOrDefault();

    public T GetComponentInParent<T>()
    {
        for (var t = transform; t != null; t = t.parent)
            if (t.gameObject.GetComponent<T>() is { } found)
                return found;
        return default;
    }

    /// <summary>This object's components of the type and those of its children, depth first.</summary>
    public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
    {
        result.Clear();
        result.AddRange(InChildren<T>(transform, includeInactive));
    }

    private static IEnumerable<T> InChildren<T>(Transform t, bool includeInactive)
    {
        if (!includeInactive && !t.gameObject.activeInHierarchy)
            return [];
        var below = t.Children.SelectMany(c => InChildren<T>(c, includeInactive));
        return t.gameObject.GetComponent<T>() is { } own ? below.Prepend(own) : below;
    }
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;

    public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
}

/// <summary>Its Update and OnDestroy, private or not, are found by name as the engine does.</summary>
public class MonoBehaviour : Behaviour
{
    internal void Send(string message) =>
        GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
            ?.Invoke(this, null);

    private protected override void OnDestroyed() => Send("OnDestroy");
}

public class Transform : Component
{
    internal readonly List<Transform> Children = new();

    public Transform parent { get; private set; }

    public void SetParent(Transform newParent)
    {
        parent?.Children.Remove(this);
        parent = newParent;
        newParent?.Children.Add(this);
    }

    /// <summary>A direct child by name.</summary>
    public Transform Find(string childName) => Children.FirstOrDefault(c => c.name == childName);

    public int GetSiblingIndex() => parent?.Children.IndexOf(this) ?? 0;
}

public class RectTransform : Transform
{
    /// <summary>Kept in screen space, since the stand-in has no layout.</summary>
    public Rect rect { get; set; }

    /// <summary>Bottom-left, top-left, top-right, bottom-right.</summary>
    public void GetWorldCorners(Vector3[] corners)
    {
        corners[0] = new Vector3(rect.xMin, rect.yMin, 0);
        corners[1] = new Vector3(rect.xMin, rect.yMax, 0);
        corners[2] = new Vector3(rect.xMax, rect.yMax, 0);
        corners[3] = new Vector3(rect.xMax, rect.yMin, 0);
    }
}

public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera }

public enum FindObjectsSortMode { None }

public class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; }
    public Camera worldCamera { get; set; }
}

public class Camera : Behaviour { }

public static class RectTransformUtility
{
    /// <summary>Without a renderer, world space is screen space for every camera.</summary>
    public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new(worldPoint.x, worldPoint.y);
}

public struct Rect(float x, float y, float width, float height)
{
    public float x = x, y = y, width = width, height = height;

    public float xMin => x;
    public float yMin => y;
    public float xMax => x + width;
    public float yMax => y + height;

    public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new(xmin, ymin, xmax - xmin, ymax - ymin);

    /// <summary>The minimum edges are inside, the maximum edges are not.</summary>
    public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
}

public struct Vector2(float x, float y)
{
    public float x = x, y = y;

    public static Vector2 Min(Vector2 a, Vector2 b) => new(Math.Min(a.x, b.x), Math.Min(a.y, b.y));
    public static Vector2 Max(Vector2 a, Vector2 b) => new(Math.Max(a.x, b.x), Math.Max(a.y, b.y));
}

public struct Vector3(float x, float y, float z)
{
    public float x = x, y = y, z = z;
}

public struct Color(float r, float g, float b, float a)
{
    public float r = r, g = g, b = b, a = a;

    public static Color white => new(1, 1, 1, 1);
    public static Color clear => new(0, 0, 0, 0);
}

public struct Color32(byte r, byte g, byte b, byte a)
{
    public byte r = r, g = g, b = b, a = a;

    public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
}

public static class Mathf
{
    public static float Sqrt(float f) => MathF.Sqrt(f);
    public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
    public static float Min(float a, float b) => Math.Min(a, b);
    public static float Max(float a, float b) => Math.Max(a, b);
}

public static class Time
{
    /// <summary>Seconds since start, moved on by EngineLoop.Frame.</summary>
    public static float unscaledTime { get; private set; }

    internal static void Advance(float seconds) => unscaledTime += seconds;
}

public static class Screen
{
    public static int width => 1920;
    public static int height => 1080;
}

public enum TextureFormat { RGBA32 }

/// <summary>Holds the pixels that SetPixel writes; Apply has no GPU to upload to.</summary>
public class Texture2D : Object
{
    private readonly Color[] _pixels;

    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        this.width = width;
        this.height = height;
        _pixels = new Color[width * height];
    }

    public int width { get; }
    public int height { get; }

    public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;

    public Color GetPixel(int x, int y) => _pixels[y * width + x];

    public void Apply() { }
}

/// <summary>The engine's frame, played by the host program: not a Unity type.</summary>
public static class EngineLoop
{
    public static void Frame(float seconds)
    {
        Time.Advance(seconds);
        foreach (var behaviour in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
        {
            // An Update earlier in the frame may have destroyed it.
            if (behaviour != null && behaviour.isActiveAndEnabled)
                behaviour.Send("Update");
        }
        UIDocument.RunSchedules();
    }
}
