/*
 * Provides the building blocks for the mod's windows: a bordered dark panel, dialog-style buttons,
 * labels that wrap, and a helper that turns a shell into a draggable, centered and optionally
 * resizable window. ToggleChip is a button that flips a stored on/off value on each click,
 * repaints its highlight and reports the new value to listeners.
 */
using System;
using UitkForKsp2.Controls;
using UnityEngine;
using UnityEngine.UIElements;
using UitkForKsp2.API;

namespace Alarmy;

/// <summary>
/// Shared building blocks for the mod's game-styled windows: the panel body, action
/// buttons, wrapping labels and window creation.
/// </summary>
internal static class GameUi
{
    /// <summary>An angled panel with a thin grey border on a dark background.</summary>
    public static InvertedCornerBox Body()
    {
        var body = new InvertedCornerBox
        {
            BorderThickness = 1f,
            NotchSize = 5f,
            BorderColor = new Color32(0x74, 0x76, 0x80, 0xFF),
            BackgroundColor = new Color32(0x1B, 0x1E, 0x24, 0xFF),
        };
        // The class name hooks the panel into any stylesheet rules for it, on top of the inline
        // values set above.
        body.AddToClassList("oab-window-body");
        return body;
    }

    /// <summary>A Button wearing the dialog-button class.</summary>
    public static Button ActionButton(string text, Action onClick, bool enabled = true)
    {
        var button = new Button { text = text };
        button.AddToClassList("oab-window-action-button");
        // A null callback leaves the button with no click handler; passing enabled = false
        // disables the button from the start.
        if (onClick != null)
            button.clicked += onClick;
        button.SetEnabled(enabled);
        return button;
    }

    /// <summary>A Label that wraps at the window width instead of widening it.</summary>
    public static Label WrappedLabel(string text = "") =>
        new() { text = text, style = { whiteSpace = WhiteSpace.Normal } };

    /// <summary>Shows the shell as its own game window: grab the header to drag it,
    /// center it by default, and (optionally) let it resize.</summary>
    public static GameObject Show(AppShell shell, string windowId,
                                  bool resizable = false, float minWidth = 0f,
                                  float minHeight = 0f)
    {
        var options = WindowOptions.Default;
        options.WindowId = windowId;
        var move = MoveOptions.Default;
        // Dragging only works if the shell contains an element named "header".
        move.HandleElementName = "header";
        options.MoveOptions = move;
        if (resizable)
        {
            var resize = ResizeOptions.Default;
            resize.IsResizingEnabled = true;
            // The minimum sizes apply only when resizing is on; otherwise the default resize
            // options are kept.
            resize.MinWidth = minWidth;
            resize.MinHeight = minHeight;
            options.ResizeOptions = resize;
        }
        Extensions.CenterByDefault(shell);
        return Window.Create(options, shell).gameObject;
    }
}

/// <summary>A button that toggles a highlighted on/off state when clicked.</summary>
internal class ToggleChip : Button
{
    private bool _value;
    public event Action<bool>? ValueChanged;

    public bool Value
    {
        get => _value;
        // Setting Value repaints the chip but does not raise ValueChanged; only a click does.
        set { _value = value; Paint(); }
    }

    public ToggleChip(string text, bool value = false)
    {
        this.text = text;
        AddToClassList("oab-window-action-button");
        style.color = Color.white;
        style.flexGrow = 1f;
        clicked += () => { Value = !_value; ValueChanged?.Invoke(_value); };
        // Assigned last so that the starting state is painted once the button is fully set up.
        Value = value;
    }

    private void Paint()
    {
        if (_value)
        {
            style.backgroundColor = new Color(0.22f, 0.42f, 0.62f, 0.85f);
            style.borderTopColor = style.borderBottomColor =
                style.borderLeftColor = style.borderRightColor =
                    new Color(0.7f, 0.85f, 1f, 1f);
        }
        else
        {
            // StyleKeyword.Null drops the inline values, so the button falls back to its class
            // styling.
            style.backgroundColor = StyleKeyword.Null;
            style.borderTopColor = style.borderBottomColor =
                style.borderLeftColor = style.borderRightColor = StyleKeyword.Null;
        }
    }
}
