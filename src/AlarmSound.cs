/*
 * Plays one fixed UI sound event through the game's sound player, posted against a 1-pixel,
 * unmovable element in its own window. The window and element are built on the first Play and
 * reused after that. Dispose destroys the window, so the next Play builds a new one.
 */
using UitkForKsp2.API;
using UnityEngine;
using UnityEngine.UIElements;

namespace Alarmy;

/// <summary>
/// Plays a game UI sound cue. The sound call is positional, so it is posted on a tiny
/// anchor element in its own window; the window is created on the first Play() and kept
/// until Dispose().
/// </summary>
public static class AlarmSound
{
    private const string SoundEvent = "Play_ui_extended_stagging_add_select";

    private static GameObject? _window;
    private static VisualElement? _anchor;

    /// <summary>No-op if there is no sound player.</summary>
    public static void Play()
    {
        if (IUISoundPlayer.Instance is not { } player)
            return;

        // Unity's null check also treats a destroyed GameObject as missing, so the anchor is
        // rebuilt after Dispose or after anything else destroys the window.
        if (_window == null)
        {
            _anchor = new VisualElement();
            _anchor.style.position = Position.Absolute;
            _anchor.style.width = 1;
            _anchor.style.height = 1;
            // Clicks pass through the anchor to whatever lies beneath it.
            _anchor.pickingMode = PickingMode.Ignore;

            var options = WindowOptions.Default;
            options.WindowId = "Alarmy_SoundAnchor";
            options.IsHidingEnabled = false;
            options.BlockGameInput = false;    // a 1px panel must never block game input
            var move = MoveOptions.Default;
            move.IsMovingEnabled = false;
            options.MoveOptions = move;
            _window = Window.Create(options, _anchor).gameObject;
        }

        player.PostAKEventWithPositionalRTPC(SoundEvent, _anchor!);
    }

    /// <summary>Destroys the anchor window (call on campaign unload).</summary>
    public static void Dispose()
    {
        if (_window != null)
            Object.Destroy(_window);
        _window = null;
    }
}
