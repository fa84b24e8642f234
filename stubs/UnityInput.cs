/*
 * Stand-ins for Unity's Input System (a mouse whose position the host program moves) and for
 * UnityEngine.SceneManagement, which src/ only imports: the stand-in engine has one scene.
 */
namespace UnityEngine.InputSystem
{
    public class Mouse
    {
        /// <summary>The machine's mouse.</summary>
        public static Mouse current { get; } = new();

        public Vector2Control position { get; } = new();

        /// <summary>Moves the pointer, as a person moving the mouse would.</summary>
        public void WarpCursorPosition(Vector2 newPosition) => position.Value = newPosition;
    }

    public class Vector2Control
    {
        internal Vector2 Value;

        public Vector2 ReadValue() => Value;
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>Only here so the namespace exists; no scene is ever loaded or unloaded.</summary>
    public static class SceneManager { }
}
