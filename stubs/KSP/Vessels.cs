// Stand-in for the game's vessels: live vessels with parts near the active one, and vessels on
// rails whose whole state is their snapshot (ProtoVessel). Crew, bodies and positions. See README.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public enum VesselType { Debris, SpaceObject, Unknown, Probe, Relay, Rover, Lander, Ship, Plane, Station, Base, EVA, Flag }

public struct Vector3d
{
    public double x, y, z;
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }

    public double magnitude { get { return Math.Sqrt(x * x + y * y + z * z); } }
    public Vector3d normalized { get { var m = magnitude; return new Vector3d(x / m, y / m, z / m); } }

    public static Vector3d operator +(Vector3d a, Vector3d b) { return new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z); }
    public static Vector3d operator -(Vector3d a, Vector3d b) { return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z); }
    public static Vector3d operator *(Vector3d a, double d) { return new Vector3d(a.x * d, a.y * d, a.z * d); }
    public static double Dot(Vector3d a, Vector3d b) { return a.x * b.x + a.y * b.y + a.z * b.z; }

    public static Vector3d Parse(string s)
    {
        var p = s.Split(',').Select(v => double.Parse(v.Trim(), CultureInfo.InvariantCulture)).ToArray();
        return new Vector3d(p[0], p[1], p[2]);
    }
}

public class CelestialBody
{
    public string name;
    public Vector3d position;
    public double Radius;
    public bool atmosphere;
    public bool atmosphereContainsOxygen;
    public float maxAtmosphereAltitude;
}

public class Orbit
{
    public CelestialBody referenceBody;
}

public class ProtoCrewMember
{
    public enum RosterStatus { Available, Assigned, Dead, Missing }

    public string name;
    public RosterStatus rosterStatus = RosterStatus.Assigned;
    public double UTaR = double.NaN;

    public void Die() { rosterStatus = RosterStatus.Dead; }
    public void SetTimeForRespawn(double time) { UTaR = time; }
}

public class ProtoPartModuleSnapshot
{
    public string moduleName;
    public ConfigNode moduleValues;
}

public class ProtoPartResourceSnapshot
{
    public string resourceName;
    public ConfigNode resourceValues;
}

public class ProtoPartSnapshot
{
    public string partName;
    public List<ProtoPartModuleSnapshot> modules = new List<ProtoPartModuleSnapshot>();
    public List<ProtoPartResourceSnapshot> resources = new List<ProtoPartResourceSnapshot>();
    public List<int> symLinkIdxs = new List<int>();
    public List<ProtoCrewMember> protoModuleCrew = new List<ProtoCrewMember>();
    public List<int> protoCrewIndices = new List<int>();

    /// <summary>A PART node: name, crew and sym values, MODULE and RESOURCE nodes (kept by reference).</summary>
    public ProtoPartSnapshot(ConfigNode node)
    {
        partName = node.GetValue("name");
        foreach (var m in node.GetNodes("MODULE")) modules.Add(new ProtoPartModuleSnapshot { moduleName = m.GetValue("name"), moduleValues = m });
        foreach (var r in node.GetNodes("RESOURCE")) resources.Add(new ProtoPartResourceSnapshot { resourceName = r.GetValue("name"), resourceValues = r });
        symLinkIdxs = node.GetValues("sym").Select(int.Parse).ToList();
        foreach (var crewName in node.GetValues("crew"))
        {
            protoCrewIndices.Add(protoModuleCrew.Count);
            protoModuleCrew.Add(HighLogic.CurrentGame.GetCrew(crewName));
        }
    }

    internal void Save(ConfigNode node)
    {
        node.AddValue("name", partName);
        foreach (var crew in protoModuleCrew) node.AddValue("crew", crew.name);
        foreach (var index in symLinkIdxs) node.AddValue("sym", index);
        foreach (var m in modules) node.AddNode(m.moduleValues.CreateCopy());
        foreach (var r in resources) node.AddNode(r.resourceValues.CreateCopy());
    }
}

public class ProtoVessel
{
    public List<ProtoPartSnapshot> protoPartSnapshots;

    public ProtoVessel(ConfigNode vesselNode)
    {
        // Only PART nodes are read, while the game's ProtoVessel also loads the vessel's name,
        // type, situation and orbit from the node.
        protoPartSnapshots = vesselNode.GetNodes("PART").Select(x => new ProtoPartSnapshot(x)).ToList();
    }

    public List<ProtoCrewMember> GetVesselCrew() { return protoPartSnapshots.SelectMany(x => x.protoModuleCrew).ToList(); }
}

public class Vessel : MonoBehaviour
{
    public enum Situations { LANDED, SPLASHED, PRELAUNCH, FLYING, SUB_ORBITAL, ORBITING, ESCAPING, DOCKED }

    public string vesselName;
    public VesselType vesselType = VesselType.Ship;
    public Situations situation = Situations.ORBITING;
    public bool loaded;
    public bool packed = true;
    public List<Part> parts = new List<Part>();
    public Part rootPart;
    public ProtoVessel protoVessel;
    public Orbit orbit = new Orbit();
    public double altitude;
    /// <summary>Direction from the body's centre to the vessel.</summary>
    public Vector3d direction = new Vector3d(0, 1, 0);

    /// <summary>
    /// The vessel is placed from the body's centre along direction at radius plus altitude, while
    /// in the game the position follows the vessel's orbit or, when loaded, its transform.
    /// </summary>
    public Vector3d GetWorldPos3D() { return orbit.referenceBody.position + direction * (orbit.referenceBody.Radius + altitude); }

    public int GetCrewCount() { return parts.Sum(x => x.protoModuleCrew.Count); }

    public List<T> FindPartModulesImplementing<T>() where T : class { return parts.SelectMany(x => x.FindModulesImplementing<T>()).ToList(); }

    /// <summary>Destroys the vessel: its crew die and it leaves the game.</summary>
    public void Die()
    {
        foreach (var crew in loaded ? parts.SelectMany(x => x.protoModuleCrew) : protoVessel.GetVesselCrew()) crew.Die();
        StandIn.Host.Unload(this);
        lock (FlightGlobals.Vessels) FlightGlobals.Vessels.Remove(this);
    }
}

public class FlightGlobals
{
    public static FlightGlobals fetch = new FlightGlobals();
    public static List<Vessel> Vessels = new List<Vessel>();
    public static Vessel ActiveVessel;

    public List<CelestialBody> bodies = new List<CelestialBody>();

    public static void ForceSetActiveVessel(Vessel vessel)
    {
        ActiveVessel = vessel;
        StandIn.Host.UpdateLoadedVessels();
        GameEvents.onVesselChange.Fire(vessel);
    }
}
