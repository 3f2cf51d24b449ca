// Stand-in for the game's scenes, time, events, map view, scenario modules and plug-in settings.
// See README.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

public enum GameScenes { LOADING, MAINMENU, SPACECENTER, EDITOR, FLIGHT, TRACKSTATION, SPH, PSYSTEM }

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly, EveryScene, MainMenu, SpaceCentre, Flight, TrackingStation, EditorAny, EditorVAB, EditorSPH, PSystemSpawn }

    public readonly Startup startup;
    public readonly bool once;

    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

public static class HighLogic
{
    public static Game CurrentGame;
    public static GameScenes LoadedScene = GameScenes.LOADING;
    public static bool LoadedSceneIsFlight { get { return LoadedScene == GameScenes.FLIGHT; } }
}

public class GameParameters
{
    public class DifficultyParams
    {
        public bool MissingCrewsRespawn;
    }

    public DifficultyParams Difficulty = new DifficultyParams();
}

public class Game
{
    public List<ProtoScenarioModule> scenarios = new List<ProtoScenarioModule>();
    public GameParameters Parameters = new GameParameters();
    public readonly Dictionary<string, ProtoCrewMember> CrewRoster = new Dictionary<string, ProtoCrewMember>();

    public ProtoCrewMember GetCrew(string crewName)
    {
        ProtoCrewMember crew;
        if (!CrewRoster.TryGetValue(crewName, out crew)) CrewRoster.Add(crewName, crew = new ProtoCrewMember { name = crewName });
        return crew;
    }

    public ProtoScenarioModule AddProtoScenarioModule(Type type, params GameScenes[] scenes)
    {
        var proto = new ProtoScenarioModule(new ConfigNode("SCENARIO"), type.Name, scenes);
        scenarios.Add(proto);
        return proto;
    }
}

public class ScenarioRunner : MonoBehaviour
{
    public static ScenarioRunner fetch = new GameObject("ScenarioRunner").AddComponent<ScenarioRunner>();
}

public class ScenarioModule : MonoBehaviour
{
    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }
}

public class ProtoScenarioModule
{
    public string moduleName;
    public List<GameScenes> targetScenes;
    public ScenarioModule moduleRef;
    internal ConfigNode Node;

    /// <summary>A SCENARIO node: name, scene (comma-separated scene names), then the module's own data.</summary>
    public ProtoScenarioModule(ConfigNode node, string moduleName, IEnumerable<GameScenes> scenes)
    {
        Node = node;
        this.moduleName = moduleName;
        targetScenes = scenes.ToList();
    }

    /// <summary>Creates the module on the runner's object and hands it its node at once.</summary>
    public ScenarioModule Load(ScenarioRunner host)
    {
        moduleRef = (ScenarioModule)host.gameObject.AddComponent(PartLoader.FindType(moduleName, typeof(ScenarioModule)));
        moduleRef.OnLoad(Node);
        return moduleRef;
    }

    /// <summary>The module's state as a SCENARIO node: fresh from OnSave while it lives.</summary>
    internal ConfigNode Save()
    {
        if (moduleRef == null) return Node;
        var node = new ConfigNode("SCENARIO");
        node.AddValue("name", moduleName);
        node.AddValue("scene", string.Join(", ", targetScenes));
        moduleRef.OnSave(node);
        return Node = node;
    }
}

public static class Planetarium
{
    internal static double UniversalTime;
    public static double GetUniversalTime() { return UniversalTime; }
}

public static class TimeWarp
{
    /// <summary>Game seconds per physics frame over the normal 0.02.</summary>
    public static float CurrentRate = 1f;

    /// <summary>
    /// Only index 0 has an effect here, resetting the rate to 1; instant is ignored. The game's
    /// TimeWarp.SetRate switches to the warp rate at any index.
    /// </summary>
    public static void SetRate(int rateIndex, bool instant) { if (rateIndex == 0) CurrentRate = 1f; }
}

public static class FlightDriver
{
    public static bool Pause { get; private set; }
    public static void SetPause(bool pause) { Pause = pause; }
}

public static class GameEvents
{
    public class FromToAction<A, B>
    {
        public A from;
        public B to;
        public FromToAction(A from, B to) { this.from = from; this.to = to; }
    }

    public static readonly EventData<Vessel> onVesselChange = new EventData<Vessel>();
    public static readonly EventData<FromToAction<Part, Part>> onCrewOnEva = new EventData<FromToAction<Part, Part>>();
    public static readonly EventData<FromToAction<Part, Part>> onCrewBoardVessel = new EventData<FromToAction<Part, Part>>();
    public static readonly EventData<MapObject> onPlanetariumTargetChanged = new EventData<MapObject>();
}

public class EventData<T>
{
    public delegate void OnEvent(T data);

    private readonly List<OnEvent> _handlers = new List<OnEvent>();

    public void Add(OnEvent evt) { _handlers.Add(evt); }
    public void Remove(OnEvent evt) { _handlers.Remove(evt); }

    public void Fire(T data)
    {
        foreach (var handler in _handlers.ToList()) handler(data);
    }
}

public class MapObject : MonoBehaviour
{
    public enum MapObjectType { CELESTIALBODY, VESSEL, MANEUVERNODE }

    public MapObjectType type;
    public Vessel vessel;
    public CelestialBody celestialBody;
}

public class ScaledMovement : MapObject
{
    public Transform tgtRef;
}

public static class ScaledSpace
{
    public static Transform SceneTransform = new GameObject("ScaledSpace").transform;
}

public class PlanetariumCamera
{
    public List<MapObject> targets = new List<MapObject>();
    public MapObject target;
    public MapObject initialTarget;

    public void AddTarget(MapObject mapObject) { targets.Add(mapObject); }

    public void SetTarget(MapObject mapObject)
    {
        target = mapObject;
        GameEvents.onPlanetariumTargetChanged.Fire(mapObject);
    }
}

public static class MapView
{
    public static bool MapIsEnabled;
    public static PlanetariumCamera MapCamera = new PlanetariumCamera();
    public static Callback OnEnterMapView;
    public static Callback OnExitMapView;
}

/// <summary>Callbacks drawn after the scene's OnGUI in every GUI frame, by queue spot.</summary>
public static class RenderingManager
{
    internal static readonly List<KeyValuePair<int, Callback>> PostDrawQueue = new List<KeyValuePair<int, Callback>>();

    public static void AddToPostDrawQueue(int queueSpot, Callback drawFunction)
    {
        lock (PostDrawQueue) PostDrawQueue.Add(new KeyValuePair<int, Callback>(queueSpot, drawFunction));
    }

    public static void RemoveFromPostDrawQueue(int queueSpot, Callback drawFunction)
    {
        lock (PostDrawQueue) PostDrawQueue.Remove(new KeyValuePair<int, Callback>(queueSpot, drawFunction));
    }

    internal static void Draw()
    {
        List<Callback> callbacks;
        lock (PostDrawQueue) callbacks = PostDrawQueue.OrderBy(x => x.Key).Select(x => x.Value).ToList();
        foreach (var callback in callbacks) callback();
    }
}

namespace KSP.IO
{
    /// <summary>A plug-in's settings file, PluginData/&lt;assembly&gt;/config.cfg under the host's data folder.</summary>
    public class PluginConfiguration
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        private PluginConfiguration(string path) { _path = path; }

        /// <summary>
        /// Here the settings are key = value lines in config.cfg under the host's data folder. The
        /// game's PluginConfiguration keeps them as XML in config.xml.
        /// </summary>
        public static PluginConfiguration CreateForType<T>()
        {
            return new PluginConfiguration(Path.Combine(StandIn.Host.PluginDataDirectory, typeof(T).Assembly.GetName().Name, "config.cfg"));
        }

        public void load()
        {
            _values.Clear();
            if (!File.Exists(_path)) return;
            foreach (ConfigNode.Value v in ConfigNode.Load(_path).values) _values[v.name] = v.value;
        }

        public void save()
        {
            var node = new ConfigNode();
            foreach (var pair in _values) node.AddValue(pair.Key, pair.Value);
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, string.Concat(node.values.Cast<ConfigNode.Value>().Select(v => v.name + " = " + v.value + "\n")));
        }

        public T GetValue<T>(string key, T defaultValue)
        {
            string text;
            return _values.TryGetValue(key, out text) ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
        }

        public void SetValue(string key, object value) { _values[key] = Convert.ToString(value, CultureInfo.InvariantCulture); }
    }
}
