/*
 * Stand-in for UitkForKsp2, which no registry serves: windows shown as UIDocuments on the stand-in
 * panel (one per window id), its element helpers, the game-styled controls src/ builds, and a UI
 * sound player that writes the sound event it is asked to play to the console.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace UitkForKsp2.API
{
    public struct MoveOptions
    {
        public bool IsMovingEnabled;
        public string HandleElementName;

        public static MoveOptions Default => new() { IsMovingEnabled = true };
    }

    public struct ResizeOptions
    {
        public bool IsResizingEnabled;
        public float MinWidth, MinHeight;

        public static ResizeOptions Default => new();
    }

    public struct WindowOptions
    {
        public string WindowId;
        public bool IsHidingEnabled;
        public bool BlockGameInput;
        public MoveOptions MoveOptions;
        public ResizeOptions ResizeOptions;

        public static WindowOptions Default => new()
        {
            IsHidingEnabled = true, BlockGameInput = true, MoveOptions = MoveOptions.Default, ResizeOptions = ResizeOptions.Default
        };
    }

    public static class Window
    {
        /// <summary>A GameObject named by the window id shows the root; an open window with that id is replaced.</summary>
        public static UIDocument Create(WindowOptions options, VisualElement root)
        {
            foreach (var open in UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
            {
                if (open.name == options.WindowId)
                    UnityEngine.Object.Destroy(open.gameObject);
            }
            var document = new GameObject(options.WindowId).AddComponent<UIDocument>();
            document.Show(root);
            return document;
        }
    }

    public static class Extensions
    {
        /// <summary>Without a layout the stand-in has nothing to center.</summary>
        public static void CenterByDefault(this VisualElement element) { }
    }

    public static class Element
    {
        public static VisualElement Root() => new();
        public static Label Label(string text = "") => new(text);
        public static Button Button(string text = "") => new() { text = text };
    }

    public interface IUISoundPlayer
    {
        static IUISoundPlayer Instance { get; set; } = new ConsoleSoundPlayer();

        void PostAKEventWithPositionalRTPC(string eventName, VisualElement element);
    }

    internal sealed class ConsoleSoundPlayer : IUISoundPlayer
    {
        public void PostAKEventWithPositionalRTPC(string eventName, VisualElement element) =>
            Console.WriteLine("[Sound] " + eventName);
    }
}

namespace UitkForKsp2.Controls
{
    /// <summary>A window frame: a header named "header" with the title and a close button, then the content.</summary>
    public class AppShell : VisualElement
    {
        private readonly Label _title = new();

        public AppShell()
        {
            var header = new VisualElement { name = "header", style = { flexDirection = FlexDirection.Row } };
            header.Add(_title);
            header.Add(new Button(() => CloseClicked?.Invoke()) { text = "Close" });
            Add(header);
        }

        public event Action CloseClicked;

        public string Title
        {
            get => _title.text;
            set => _title.text = value;
        }
    }

    /// <summary>Picks one of its choices; value is the index of the chosen one.</summary>
    public class Selector(string label, string[] choices) : VisualElement
    {
        private int _value;

        public string label { get; } = label;
        public string[] choices { get; private set; } = choices;

        public event Action<int> OnValueChanged;

        public int value
        {
            get => _value;
            set
            {
                if (_value == value) return;
                _value = value;
                OnValueChanged?.Invoke(value);
            }
        }

        public void SetChoices(int value, bool notify, params string[] newChoices)
        {
            choices = newChoices;
            if (notify)
                this.value = value;
            else
                _value = value;
        }
    }

    /// <summary>A panel with notched corners; the stand-in keeps its look without drawing it.</summary>
    public class InvertedCornerBox : VisualElement
    {
        public float BorderThickness { get; set; }
        public float NotchSize { get; set; }
        public Color BorderColor { get; set; }
        public Color BackgroundColor { get; set; }
    }
}
