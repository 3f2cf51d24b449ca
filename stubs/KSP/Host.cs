// Stand-in for what the game itself does to run plug-ins: load GameData and the plug-in
// assemblies, load and save a game, enter and leave scenes, run frames, and the player's EVA,
// boarding, part menu and editor actions. See README.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace StandIn
{
    /// <summary>
    /// Runs plug-ins the way the game would. Loading GameData builds the resource library and the
    /// celestial bodies, loading plug-ins compiles the part prefabs, and a GAME node becomes the
    /// current game with its scenarios and vessels, which SaveGame writes back. Entering a scene
    /// first leaves the old one, then loads the vessels in range, loads that scene's scenarios,
    /// builds the map targets and starts the matching KSPAddon types. Leaving a scene calls
    /// OnDestroy on the addons, saves the scenarios and packs the vessels. RunFrames sends
    /// FixedUpdate, Update, coroutine steps and OnGUI to the addons and to the modules of loaded
    /// vessels. The EVA, boarding, attach and part-menu actions change vessels and parts directly,
    /// and most calls into plug-in code go through Guard, which records the exception and carries
    /// on.
    /// </summary>
    public static class Host
    {
        public const double FrameSeconds = 0.02;
        /// <summary>Vessels nearer than this to the active one are loaded in flight.</summary>
        public const double PhysicsRange = 2500;

        public static string PluginDataDirectory = Path.Combine(Path.GetTempPath(), "ksp-standin");

        private static readonly List<Assembly> Plugins = new List<Assembly>();
        private static readonly List<MonoBehaviour> Addons = new List<MonoBehaviour>();
        private static readonly HashSet<Type> StartedOnce = new HashSet<Type>();

        /// <summary>Exceptions the plug-ins threw into the host's calls, logged as the engine does.</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();

        public static void LoadGameData(params string[] gameDataDirectories)
        {
            GameDatabase.Instance = new GameDatabase();
            foreach (var directory in gameDataDirectories) GameDatabase.Instance.Load(directory);
            PartResourceLibrary.Instance = new PartResourceLibrary();
            PartResourceLibrary.Instance.Load(GameDatabase.Instance);
            FlightGlobals.fetch.bodies = GameDatabase.Instance.GetConfigNodes("BODY").Select(n => new CelestialBody
            {
                name = n.GetValue("name"),
                position = Vector3d.Parse(n.GetValue("position")),
                Radius = double.Parse(n.GetValue("radius"), CultureInfo.InvariantCulture),
                atmosphere = bool.Parse(n.GetValue("atmosphere") ?? "False"),
                atmosphereContainsOxygen = bool.Parse(n.GetValue("atmosphereContainsOxygen") ?? "False"),
                maxAtmosphereAltitude = float.Parse(n.GetValue("maxAtmosphereAltitude") ?? "0", CultureInfo.InvariantCulture)
            }).ToList();
        }

        /// <summary>Loads the plug-in assemblies by name, then compiles the parts with their modules.</summary>
        public static void LoadPlugins(params string[] assemblyNames)
        {
            foreach (var name in assemblyNames) Plugins.Add(Assembly.Load(new AssemblyName(name)));
            PartLoader.Load(GameDatabase.Instance);
        }

        public static void LoadSave(string path) { LoadSave(ConfigNode.Load(path).GetNode("GAME")); }

        /// <summary>A GAME node: UT, PARAMETERS, ROSTER, SCENARIO nodes and FLIGHTSTATE with its VESSEL nodes.</summary>
        public static void LoadSave(ConfigNode game)
        {
            if (HighLogic.LoadedScene != GameScenes.LOADING) LeaveScene();
            var current = HighLogic.CurrentGame = new Game();
            Planetarium.UniversalTime = double.Parse(game.GetValue("UT") ?? "0", CultureInfo.InvariantCulture);
            FlightDriver.SetPause(false);
            TimeWarp.CurrentRate = 1f;
            lock (RenderingManager.PostDrawQueue) RenderingManager.PostDrawQueue.Clear();
            lock (MonoBehaviour.Coroutines) MonoBehaviour.Coroutines.Clear();
            var difficulty = game.GetNode("PARAMETERS") != null ? game.GetNode("PARAMETERS").GetNode("DIFFICULTY") : null;
            if (difficulty != null) current.Parameters.Difficulty.MissingCrewsRespawn = bool.Parse(difficulty.GetValue("MissingCrewsRespawn") ?? "False");
            foreach (var kerbal in game.GetNodes("ROSTER").SelectMany(x => x.GetNodes("KERBAL")))
                current.GetCrew(kerbal.GetValue("name")).rosterStatus = (ProtoCrewMember.RosterStatus)Enum.Parse(typeof(ProtoCrewMember.RosterStatus), kerbal.GetValue("state") ?? "Assigned");
            foreach (var scenario in game.GetNodes("SCENARIO"))
                current.scenarios.Add(new ProtoScenarioModule(scenario, scenario.GetValue("name"),
                    (scenario.GetValue("scene") ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => (GameScenes)Enum.Parse(typeof(GameScenes), s.Trim()))));
            FlightGlobals.Vessels = new List<Vessel>();
            var flightState = game.GetNode("FLIGHTSTATE") ?? new ConfigNode();
            foreach (var vesselNode in flightState.GetNodes("VESSEL")) FlightGlobals.Vessels.Add(CreateVessel(vesselNode));
            var active = int.Parse(flightState.GetValue("activeVessel") ?? "-1");
            FlightGlobals.ActiveVessel = active >= 0 && active < FlightGlobals.Vessels.Count ? FlightGlobals.Vessels[active] : null;
            EditorLogic.startPod = null;
        }

        private static Vessel CreateVessel(ConfigNode node)
        {
            var vessel = new GameObject(node.GetValue("name")).AddComponent<Vessel>();
            vessel.vesselName = node.GetValue("name");
            vessel.vesselType = (VesselType)Enum.Parse(typeof(VesselType), node.GetValue("type") ?? "Ship");
            vessel.situation = (Vessel.Situations)Enum.Parse(typeof(Vessel.Situations), node.GetValue("sit") ?? "ORBITING");
            vessel.orbit.referenceBody = FlightGlobals.fetch.bodies.First(b => b.name == node.GetValue("body"));
            vessel.altitude = double.Parse(node.GetValue("alt") ?? "0", CultureInfo.InvariantCulture);
            if (node.HasValue("dir")) vessel.direction = Vector3d.Parse(node.GetValue("dir"));
            vessel.protoVessel = new ProtoVessel(node);
            return vessel;
        }

        public static ConfigNode SaveGame()
        {
            var game = new ConfigNode("GAME");
            game.AddValue("UT", Planetarium.GetUniversalTime().ToString("R", CultureInfo.InvariantCulture));
            game.AddNode("PARAMETERS").AddNode("DIFFICULTY").AddValue("MissingCrewsRespawn", HighLogic.CurrentGame.Parameters.Difficulty.MissingCrewsRespawn);
            var roster = game.AddNode("ROSTER");
            foreach (var crew in HighLogic.CurrentGame.CrewRoster.Values)
            {
                var kerbal = roster.AddNode("KERBAL");
                kerbal.AddValue("name", crew.name);
                kerbal.AddValue("state", crew.rosterStatus);
            }
            foreach (var scenario in HighLogic.CurrentGame.scenarios) game.AddNode(scenario.Save());
            var flightState = game.AddNode("FLIGHTSTATE");
            flightState.AddValue("activeVessel", FlightGlobals.Vessels.IndexOf(FlightGlobals.ActiveVessel));
            foreach (var vessel in FlightGlobals.Vessels) flightState.AddNode(VesselNode(vessel));
            return game;
        }

        private static ConfigNode VesselNode(Vessel vessel)
        {
            var node = new ConfigNode("VESSEL");
            node.AddValue("name", vessel.vesselName);
            node.AddValue("type", vessel.vesselType);
            node.AddValue("sit", vessel.situation);
            node.AddValue("body", vessel.orbit.referenceBody.name);
            node.AddValue("alt", vessel.altitude.ToString("R", CultureInfo.InvariantCulture));
            node.AddValue("dir", string.Format(CultureInfo.InvariantCulture, "{0}, {1}, {2}", vessel.direction.x, vessel.direction.y, vessel.direction.z));
            if (!vessel.loaded)
            {
                foreach (var snapshot in vessel.protoVessel.protoPartSnapshots) snapshot.Save(node.AddNode("PART"));
                return node;
            }
            foreach (var part in vessel.parts)
            {
                var partNode = node.AddNode("PART");
                partNode.AddValue("name", part.partInfo.name);
                foreach (var crew in part.protoModuleCrew) partNode.AddValue("crew", crew.name);
                foreach (var counterpart in part.symmetryCounterparts) partNode.AddValue("sym", vessel.parts.IndexOf(counterpart));
                foreach (var module in part.Modules) module.Save(partNode.AddNode("MODULE"));
                foreach (var resource in part.GetComponents<PartResource>()) resource.Save(partNode.AddNode("RESOURCE"));
            }
            return node;
        }

        /// <summary>In flight, the active vessel and those in physics range are loaded; elsewhere none.</summary>
        public static void UpdateLoadedVessels()
        {
            var active = FlightGlobals.ActiveVessel;
            foreach (var vessel in FlightGlobals.Vessels.ToList())
            {
                var inRange = HighLogic.LoadedScene == GameScenes.FLIGHT && active != null &&
                              (vessel == active || (vessel.GetWorldPos3D() - active.GetWorldPos3D()).magnitude < PhysicsRange);
                if (inRange && !vessel.loaded) Load(vessel);
                else if (!inRange && vessel.loaded) Unload(vessel);
            }
        }

        /// <summary>Builds the vessel's live parts from its snapshot and starts their modules.</summary>
        private static void Load(Vessel vessel)
        {
            var snapshots = vessel.protoVessel.protoPartSnapshots;
            foreach (var snapshot in snapshots)
            {
                var part = PartLoader.Instantiate(PartLoader.getPartInfoByName(snapshot.partName.Replace('_', '.')));
                part.vessel = vessel;
                foreach (var group in snapshot.modules.GroupBy(x => x.moduleName))
                {
                    var modules = part.Modules.Where(x => x.moduleName == group.Key).ToList();
                    var i = 0;
                    foreach (var saved in group.Where(x => i < modules.Count)) modules[i++].Load(saved.moduleValues);
                }
                foreach (var resource in part.GetComponents<PartResource>()) part.gameObject.Detach(resource);
                foreach (var saved in snapshot.resources) part.AddResource(saved.resourceValues);
                part.protoModuleCrew.AddRange(snapshot.protoModuleCrew);
                vessel.parts.Add(part);
            }
            for (var i = 0; i < snapshots.Count; i++)
                vessel.parts[i].symmetryCounterparts = snapshots[i].symLinkIdxs.Select(j => vessel.parts[j]).ToList();
            vessel.rootPart = vessel.parts.FirstOrDefault();
            vessel.loaded = true;
            vessel.packed = false;
            foreach (var part in vessel.parts) StartModules(part, StartStateOf(vessel));
        }

        /// <summary>Packs the vessel on rails: its live state becomes its snapshot, and its modules are destroyed.</summary>
        public static void Unload(Vessel vessel)
        {
            if (!vessel.loaded) return;
            // Here loaded and packed always change together, and the modules only receive
            // OnDestroy while staying on their objects. In KSP a loaded vessel can be packed on
            // rails and still keep its parts, and unloading destroys the parts' objects.
            foreach (var module in vessel.parts.SelectMany(p => p.Modules)) Call(module, "OnDestroy");
            vessel.protoVessel = new ProtoVessel(VesselNode(vessel));
            vessel.parts.Clear();
            vessel.rootPart = null;
            vessel.loaded = false;
            vessel.packed = true;
        }

        private static PartModule.StartState StartStateOf(Vessel vessel)
        {
            switch (vessel.situation)
            {
                case Vessel.Situations.LANDED: return PartModule.StartState.Landed;
                case Vessel.Situations.SPLASHED: return PartModule.StartState.Splashed;
                case Vessel.Situations.PRELAUNCH: return PartModule.StartState.PreLaunch;
                case Vessel.Situations.FLYING: return PartModule.StartState.Flying;
                case Vessel.Situations.SUB_ORBITAL: return PartModule.StartState.SubOrbital;
                default: return PartModule.StartState.Orbital;
            }
        }

        private static void StartModules(Part part, PartModule.StartState state)
        {
            foreach (var module in part.Modules) Guard(() => module.OnStart(state));
        }

        private static bool Matches(KSPAddon.Startup startup, GameScenes scene)
        {
            switch (startup)
            {
                case KSPAddon.Startup.EveryScene: return true;
                case KSPAddon.Startup.SpaceCentre: return scene == GameScenes.SPACECENTER;
                case KSPAddon.Startup.Flight: return scene == GameScenes.FLIGHT;
                case KSPAddon.Startup.TrackingStation: return scene == GameScenes.TRACKSTATION;
                case KSPAddon.Startup.EditorAny: return scene == GameScenes.EDITOR || scene == GameScenes.SPH;
                case KSPAddon.Startup.EditorVAB: return scene == GameScenes.EDITOR;
                case KSPAddon.Startup.EditorSPH: return scene == GameScenes.SPH;
                default: return false;
            }
        }

        public static void EnterScene(GameScenes scene)
        {
            if (HighLogic.LoadedScene != GameScenes.LOADING) LeaveScene();
            HighLogic.LoadedScene = scene;
            UpdateLoadedVessels();
            foreach (var proto in HighLogic.CurrentGame.scenarios.Where(p => p.targetScenes.Contains(scene)).ToList())
                Guard(() => proto.Load(ScenarioRunner.fetch));
            if (scene == GameScenes.EDITOR || scene == GameScenes.SPH)
            {
                UIPartActionController.Instance = new GameObject("UIPartActionController").AddComponent<UIPartActionController>();
                EditorLogic.startPod = null;
            }
            MapView.MapCamera = new PlanetariumCamera();
            foreach (var body in FlightGlobals.fetch.bodies)
            {
                var mapObject = new GameObject(body.name).AddComponent<MapObject>();
                mapObject.type = MapObject.MapObjectType.CELESTIALBODY;
                mapObject.celestialBody = body;
                MapView.MapCamera.AddTarget(mapObject);
            }
            var vesselTargets = scene == GameScenes.TRACKSTATION ? FlightGlobals.Vessels.ToList()
                : scene == GameScenes.FLIGHT && FlightGlobals.ActiveVessel != null ? new List<Vessel> { FlightGlobals.ActiveVessel } : new List<Vessel>();
            foreach (var vessel in vesselTargets)
            {
                var mapObject = new GameObject(vessel.vesselName).AddComponent<ScaledMovement>();
                mapObject.type = MapObject.MapObjectType.VESSEL;
                mapObject.vessel = vessel;
                mapObject.tgtRef = vessel.transform;
                MapView.MapCamera.AddTarget(mapObject);
            }
            MapView.MapCamera.target = MapView.MapCamera.initialTarget = MapView.MapCamera.targets.LastOrDefault();
            MapView.MapIsEnabled = scene == GameScenes.TRACKSTATION;

            foreach (var type in Plugins.SelectMany(a => a.GetTypes()))
            {
                var addon = type.GetCustomAttributes(typeof(KSPAddon), false).Cast<KSPAddon>().FirstOrDefault();
                if (addon == null || !Matches(addon.startup, scene) || (addon.once && StartedOnce.Contains(type))) continue;
                StartedOnce.Add(type);
                Addons.Add((MonoBehaviour)new GameObject(type.Name).AddComponent(type));
            }
            foreach (var addon in Addons.ToList()) Call(addon, "Start");
        }

        public static void LeaveScene()
        {
            // Every addon is dropped here, whatever DontDestroyOnLoad says. In Unity, an object
            // marked that way survives the scene change and gets no OnDestroy.
            foreach (var addon in Addons) Call(addon, "OnDestroy");
            Addons.Clear();
            foreach (var proto in HighLogic.CurrentGame.scenarios)
            {
                proto.Save();
                proto.moduleRef = null;
            }
            foreach (var vessel in FlightGlobals.Vessels) Unload(vessel);
            if (EditorLogic.startPod != null)
                foreach (var module in EditorParts(EditorLogic.startPod).SelectMany(p => p.Modules)) Call(module, "OnDestroy");
            EditorLogic.startPod = null;
            MapView.MapIsEnabled = false;
            HighLogic.LoadedScene = GameScenes.LOADING;
        }

        private static IEnumerable<Part> EditorParts(Part root) { return new[] { root }.Concat(root.children.SelectMany(EditorParts)); }

        private static IEnumerable<MonoBehaviour> FrameReceivers()
        {
            var modules = FlightGlobals.Vessels.Where(v => v.loaded).SelectMany(v => v.parts).SelectMany(p => p.Modules);
            return Addons.Concat(modules).ToList();
        }

        /// <summary>Runs frames of the given game seconds each (time warp over the normal 0.02 s).</summary>
        public static void RunFrames(int count, double seconds = FrameSeconds)
        {
            TimeWarp.CurrentRate = (float)(seconds / FrameSeconds);
            for (var i = 0; i < count; i++)
            {
                if (!FlightDriver.Pause) Planetarium.UniversalTime += FrameSeconds * TimeWarp.CurrentRate;
                // Exactly one FixedUpdate runs for each frame here. Unity may run none or several
                // fixed steps in a rendered frame, depending on how much time has passed.
                foreach (var receiver in FrameReceivers()) Call(receiver, "FixedUpdate");
                foreach (var receiver in FrameReceivers()) Call(receiver, "Update");
                Guard(() => MonoBehaviour.StepAll(Planetarium.GetUniversalTime()));
                Screen.BeginFrame();
                try
                {
                    // OnGUI is called once per frame here. Unity calls OnGUI for every GUI event,
                    // so a frame gets at least a layout pass and a repaint pass.
                    foreach (var receiver in FrameReceivers()) Call(receiver, "OnGUI");
                    Guard(RenderingManager.Draw);
                }
                finally { Screen.EndFrame(); }
            }
            TimeWarp.CurrentRate = 1f;
        }

        public static void SetMap(bool enabled)
        {
            MapView.MapIsEnabled = enabled;
            var callback = enabled ? MapView.OnEnterMapView : MapView.OnExitMapView;
            if (callback != null) Guard(() => callback());
        }

        public static bool Target(string name)
        {
            var target = MapView.MapCamera.targets.FirstOrDefault(t => t.name == name);
            if (target != null) Guard(() => MapView.MapCamera.SetTarget(target));
            return target != null;
        }

        public static Vessel FindVessel(string name) { return FlightGlobals.Vessels.FirstOrDefault(v => v.vesselName == name); }

        /// <summary>The kerbal leaves its part of the active vessel as an EVA vessel of the kerbalEVA part.</summary>
        public static Vessel GoEva(string kerbal)
        {
            var ship = FlightGlobals.ActiveVessel;
            var from = ship == null ? null : ship.parts.FirstOrDefault(p => p.protoModuleCrew.Any(c => c.name == kerbal));
            if (from == null) return null;
            var crew = from.protoModuleCrew.First(c => c.name == kerbal);
            var eva = new GameObject(kerbal).AddComponent<Vessel>();
            eva.vesselName = kerbal;
            eva.vesselType = VesselType.EVA;
            eva.situation = ship.situation;
            eva.orbit.referenceBody = ship.orbit.referenceBody;
            eva.altitude = ship.altitude;
            eva.direction = ship.direction;
            var part = PartLoader.Instantiate(PartLoader.getPartInfoByName("kerbalEVA"));
            part.vessel = eva;
            eva.parts.Add(part);
            eva.rootPart = part;
            eva.loaded = true;
            eva.packed = false;
            from.RemoveCrewmember(crew);
            part.protoModuleCrew.Add(crew);
            lock (FlightGlobals.Vessels) FlightGlobals.Vessels.Add(eva);
            StartModules(part, StartStateOf(eva));
            Guard(() => GameEvents.onCrewOnEva.Fire(new GameEvents.FromToAction<Part, Part>(from, part)));
            FlightGlobals.ForceSetActiveVessel(eva);
            return eva;
        }

        /// <summary>The kerbal on EVA boards the first part of the vessel with a free seat.</summary>
        public static bool Board(string kerbal, string vesselName)
        {
            var eva = FlightGlobals.Vessels.FirstOrDefault(v => v.loaded && v.vesselType == VesselType.EVA && v.vesselName == kerbal);
            var ship = FindVessel(vesselName);
            var to = ship == null || !ship.loaded ? null : ship.parts.FirstOrDefault(p => p.protoModuleCrew.Count < p.CrewCapacity);
            if (eva == null || to == null) return false;
            var from = eva.rootPart;
            Guard(() => GameEvents.onCrewBoardVessel.Fire(new GameEvents.FromToAction<Part, Part>(from, to)));
            var crew = from.protoModuleCrew.ToList();
            from.protoModuleCrew.Clear();
            to.protoModuleCrew.AddRange(crew);
            Unload(eva);
            lock (FlightGlobals.Vessels) FlightGlobals.Vessels.Remove(eva);
            FlightGlobals.ForceSetActiveVessel(ship);
            return true;
        }

        /// <summary>
        /// In the editor, a new part whose modules load their config is added to the craft (the
        /// first becomes its root), then its attach fires.
        /// </summary>
        public static Part Attach(string partName)
        {
            var info = PartLoader.getPartInfoByName(partName);
            if (info == null) return null;
            var part = PartLoader.Instantiate(info);
            var moduleNodes = info.partConfig.GetNodes("MODULE");
            var modules = part.Modules;
            for (var i = 0; i < moduleNodes.Length && i < modules.Count; i++) modules[i].Load(moduleNodes[i]);
            if (EditorLogic.startPod == null) EditorLogic.startPod = part;
            else
            {
                part.parent = EditorLogic.startPod;
                EditorLogic.startPod.children.Add(part);
            }
            StartModules(part, PartModule.StartState.Editor);
            if (part.OnEditorAttach != null) Guard(() => part.OnEditorAttach());
            return part;
        }

        /// <summary>A part menu's KSPEvent, or KSPAction, by its gui name; false when the part has none.</summary>
        public static bool InvokeEvent(Part part, string guiName)
        {
            foreach (var module in part.Modules)
            {
                foreach (var method in module.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    var kspEvent = method.GetCustomAttributes(typeof(KSPEvent), true).Cast<KSPEvent>().FirstOrDefault();
                    var kspAction = method.GetCustomAttributes(typeof(KSPAction), true).Cast<KSPAction>().FirstOrDefault();
                    if (kspEvent != null && kspEvent.guiName == guiName)
                        Guard(() => method.Invoke(module, null));
                    else if (kspAction != null && kspAction.guiName == guiName)
                        Guard(() => method.Invoke(module, new object[] { new KSPActionParam() }));
                    else continue;
                    return true;
                }
            }
            return false;
        }

        /// <summary>Calls a message method (Start, Update, ...) the object declares, as the engine does.</summary>
        private static void Call(object target, string method)
        {
            var info = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (info != null) Guard(() => info.Invoke(target, null));
        }

        private static void Guard(Action action)
        {
            try { action(); }
            catch (Exception ex)
            {
                var inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                lock (Exceptions) Exceptions.Add(inner);
                Debug.LogError("[EXC] " + inner);
            }
        }
    }
}
