/*
 * Stand-in for the app bar backend of the game's UI (assembly Ksp2Redux), which src/ finds by
 * reflection to turn its app bar button off: it sets the state that the SpaceWarp2 app bar keeps.
 */
using SpaceWarp2.UI.API.Appbar;

namespace Redux.UI.AppBar;

public class AppbarBackend
{
    public static AppbarBackend Instance { get; } = new();

    /// <summary>Sets the button's state without calling its mod.</summary>
    public void SetFlightButtonState(string id, bool state)
    {
        foreach (var button in Appbar.Buttons)
        {
            if (button.Id == id)
                button.State = state;
        }
    }
}
