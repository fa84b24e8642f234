/*
 * Base of the tests: a fresh campaign of the example's stand-in game per test, with the console
 * (the mod's log and the sound player) captured. The mod keeps static state, so tests run one at
 * a time.
 */
using System;
using System.IO;
using Alarmy.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Alarmy.Tests;

public abstract class SessionTest : IDisposable
{
    protected readonly StringWriter Log = new();
    protected readonly Session Session;

    protected SessionTest()
    {
        Console.SetOut(Log);
        Session = new Session();
    }

    protected double Now => Session.Game.UniverseModel.UniverseTime;

    /// <summary>An alarm on the ship whose trigger is the given seconds from now.</summary>
    protected Alarm AddAlarm(double inSeconds, string title = "Burn")
    {
        var alarm = new Alarm
        {
            Title = title, EventUT = Now + inSeconds + 60, MarginSeconds = 60,
            VesselId = Session.Ship.GlobalId.Guid.ToString("N")
        };
        AlarmyPlugin.Manager.Add(alarm);
        return alarm;
    }

    public void Dispose() => Session.Dispose();
}
