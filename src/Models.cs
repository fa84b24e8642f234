/*
 * Enums for an alarm's kind, when its message is shown, and what firing it does to time warp.
 */
namespace Alarmy;

public enum AlarmType
{
    Manual,
    Maneuver,
    Apoapsis,
    Periapsis,
    AscendingNode,
    DescendingNode,
    SoiChange
}

public enum MessageMode
{
    None,
    /// <summary>Show whatever is active at the time.</summary>
    Show,
    /// <summary>Show only when some other vessel is active.</summary>
    ShowIfOtherVessel
}

public enum WarpAction
{
    DoNothing,
    KillWarp,
    PauseGame
}
