/*
 * Stand-in for the game's own assembly (KSP.*), which no registry serves: plain holders of the
 * state that the host program (example/) fills and moves on, with the members src/ calls. Nothing
 * here computes orbits or warps time: the host sets each orbit's figures and the universe time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KSP.Sim;
using KSP.Sim.impl;
using KSP.Sim.Maneuver;
using UnityEngine;

namespace KSP.Game
{
    public class GameManager
    {
        public static GameManager Instance { get; set; }

        public GameInstance Game { get; set; }
    }

    public class GameInstance
    {
        public UniverseModel UniverseModel { get; set; } = new();
        public ViewController ViewController { get; set; } = new();
        public SessionManager SessionManager { get; set; } = new();
    }

    public class UniverseModel
    {
        public double UniverseTime { get; set; }

        public List<VesselComponent> Vessels { get; } = new();

        public VesselComponent FindVesselComponent(IGGuid id) => Vessels.FirstOrDefault(v => v.GlobalId == id);
    }

    public class ViewController
    {
        private VesselComponent _active;

        public TimeWarp TimeWarp { get; } = new();

        public bool IsPaused { get; private set; }

        /// <summary>Every stand-in vessel is player controlled.</summary>
        public VesselComponent GetActiveSimVessel(bool onlyPlayerControlled = false) => _active;

        public void SetActiveVehicle(VesselComponent vessel, bool updateFocus) => _active = vessel;

        public void SetPause(bool isPaused) => IsPaused = isPaused;
    }

    /// <summary>Keeps the target of a warp; the host moves the universe time toward it.</summary>
    public class TimeWarp
    {
        public double? WarpTarget { get; private set; }

        /// <summary>The two rates tune the game's own warp; the stand-in's has one speed.</summary>
        public void WarpTo(double ut, float minRate, float maxRate) => WarpTarget = ut;

        public void StopTimeWarp(bool stopWarpRate) => WarpTarget = null;
    }

    public class SessionManager
    {
        public KerbalRosterManager KerbalRosterManager { get; } = new();
    }

    public record KerbalInfo(string Name, IGGuid Location);

    public class KerbalRosterManager
    {
        public List<KerbalInfo> Kerbals { get; } = new();

        public List<KerbalInfo> GetAllKerbalsInVessel(IGGuid vesselId) => Kerbals.Where(k => k.Location == vesselId).ToList();
    }
}

namespace KSP.Sim
{
    public enum PatchTransitionType { Final, Encounter, Escape }

    /// <summary>One patch of a patched-conics orbit; angles in radians, times in seconds.</summary>
    public interface IKeplerPatch
    {
        double eccentricity { get; }
        double period { get; }
        double argumentOfPeriapsis { get; }
        double TimeToAp { get; }
        double TimeToPe { get; }
        double EndUT { get; }
        PatchTransitionType PatchEndTransition { get; }
    }
}

namespace KSP.Sim.impl
{
    public readonly record struct IGGuid(Guid Guid)
    {
        public override string ToString() => Guid.ToString();
    }

    public enum VesselSituations { Orbiting, Escaping }

    public class CelestialBodyComponent
    {
        public string bodyName { get; set; } = "";
    }

    /// <summary>The host sets every figure, and moves TimeToAp and TimeToPe on with the universe time.</summary>
    public class PatchedConicsOrbit : IKeplerPatch
    {
        public double eccentricity { get; set; }
        public double period { get; set; }
        public double argumentOfPeriapsis { get; set; }
        public double TimeToAp { get; set; }
        public double TimeToPe { get; set; }
        public double EndUT { get; set; }
        public PatchTransitionType PatchEndTransition { get; set; }
    }

    public class VesselComponent
    {
        public IGGuid GlobalId { get; set; } = new(Guid.NewGuid());
        public string DisplayName { get; set; } = "";
        public VesselSituations Situation { get; set; }
        public CelestialBodyComponent mainBody { get; set; }
        public IKeplerPatch Orbit { get; set; }
        public SimulationObjectModel SimulationObject { get; } = new();
    }

    public class SimulationObjectModel
    {
        public ManeuverPlanComponent ManeuverPlan { get; } = new();
    }

    public class ManeuverPlanComponent
    {
        public List<ManeuverNodeData> Nodes { get; } = new();

        public List<ManeuverNodeData> GetNodes() => Nodes.ToList();

        public bool TryGetNode(Guid nodeId, out ManeuverNodeData node)
        {
            node = Nodes.FirstOrDefault(n => n.NodeID == nodeId);
            return node != null;
        }
    }
}

namespace KSP.Sim.Maneuver
{
    public class ManeuverNodeData
    {
        public Guid NodeID { get; set; } = Guid.NewGuid();
        public double Time { get; set; }
    }
}

namespace KSP.Map
{
    /// <summary>What a map marker stands for, with the time of its point on the orbit.</summary>
    public abstract class OrbitMarker
    {
        public double UniversalTime { get; set; }
    }

    public class ApMarker : OrbitMarker { }
    public class PeMarker : OrbitMarker { }
    public class AnDnMarker : OrbitMarker { }
    public class EnterSOIMarker : OrbitMarker { }
    public class ExitSOIMarker : OrbitMarker { }

    public class Map3DOrbitalMarker : MonoBehaviour
    {
        public bool IsDisplayed { get; set; }
        public RectTransform ActiveRectTransform { get; set; }
        public OrbitMarker OrbitMarker { get; set; }
        public IGGuid AssociatedObjectID { get; set; }
    }

    public enum ManeuverGizmoState { Expanded, CollapsedIdle, CollapsedMenu }

    public class MapManeuverGizmo : MonoBehaviour
    {
        public IGGuid DataID { get; set; }
        public ManeuverGizmoState State { get; set; }

        public ManeuverGizmoState GetCurrentState() => State;
    }
}

namespace KSP.UI.Binding
{
    /// <summary>The collapsed gizmo's two views; Menu is only active once it is clicked open.</summary>
    public class MapManeuverGizmo2DCollapsed : MonoBehaviour
    {
        public GameObject Idle { get; set; }
        public GameObject Menu { get; set; }
    }
}
