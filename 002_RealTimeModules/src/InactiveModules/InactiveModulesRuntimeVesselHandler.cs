/*
 * Simulates part modules on vessels that are not loaded. The static constructor first finds every
 * handler class by its module-name attribute, then reads each PART config and stores, per part
 * name, the configs of modules that have a handler. On each step OnProcessVessel skips loaded and
 * EVA vessels and decides whether any body shadows the vessel from the sun. It then passes the
 * distance, shadow flag and elapsed time to the matching handler for every saved module of those
 * types. OnInitialize must run first to find the sun.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RealTimeModules.InactiveModules
{
    [RealTimeVesselHandler(Priority = VesselHandlerPriority.High)]
    public class InactiveModulesRuntimeVesselHandler : VesselHandlerBase
    {
        /// <summary>
        /// Holds one shared handler per module name; the first handler registered for a name wins.
        /// </summary>
        private static readonly IDictionary<string, IInactivePartModuleHandler> PartModuleHanlders = new Dictionary<string, IInactivePartModuleHandler>();
        private static readonly HashSet<string> ModuleNames = new HashSet<string>();
        /// <summary>
        /// Maps part name to module name to configs, with one config per MODULE node in file order.
        /// </summary>
        private static readonly IDictionary<string, IDictionary<string, IList<object>>> PartModules = new Dictionary<string, IDictionary<string, IList<object>>>();
        private CelestialBody _sun;
        /// <summary>
        /// This flag is static, so the part dump is written at most once per process.
        /// </summary>
        private static bool _partsDumpCompleted = false;

        static InactiveModulesRuntimeVesselHandler()
        {
            // Must run before LoadPartModulesInfo, which keeps only modules whose names were
            // registered.
            RegisterModules();
            LoadPartModulesInfo();
        }

        private static void LoadPartModulesInfo()
        {
            foreach (var part in GameDatabase.Instance.GetConfigs("PART"))
            {
                var partConfig = new Dictionary<string, IList<object>>();

                if (!PartModules.ContainsKey(part.name))
                    PartModules.Add(part.name, partConfig);
                // The part is also listed under aliases with '_' turned into '.' and the reverse,
                // all sharing one dictionary, so 'a_b' is also found as 'a.b'. A key that is
                // already present keeps its first entry.
                var alias = part.name.Replace('_', '.');
                if (alias != part.name && !PartModules.ContainsKey(alias))
                    PartModules.Add(alias, partConfig);
                alias = part.name.Replace('.', '_');
                if (alias != part.name && !PartModules.ContainsKey(alias))
                    PartModules.Add(alias, partConfig);

                foreach (var module in part.config.GetNodes("MODULE"))
                {
                    var name = module.GetValue("name");
                    if (ModuleNames.Contains(name))
                    {
                        if (!partConfig.ContainsKey(name))
                            partConfig.Add(name, new List<object>());
                        // Appended in file order; ProcessVessel pairs the i-th saved module of a
                        // name with the i-th entry here.
                        partConfig[name].Add(PartModuleHanlders[name].LoadPartModuleConfig(module, part.name));
                    }
                }
            }
        }

        protected override void OnInitialize(KSPAddon.Startup mode)
        {
            base.OnInitialize(mode);

            DebugHelper.Debug("[InactiveModulesRuntimeVesselHandler::OnInitialize]");

            var bodies = FlightGlobals.fetch.bodies;
            // Throws if no body is named Sun; every later shadow check reads this field.
            _sun = bodies.First(x => x.name == "Sun");
        }

        internal static void RegisterModules()
        {
            DebugHelper.Debug("[InactiveModulesRuntimeVesselHandler::RegisterModules] Scanning loaded assemblies...");

            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                foreach (var type in Utilities.GetAssemblyTypes(assembly))
                {
                    var isNotHandler = type.GetInterfaces().All(x => x != typeof(IInactivePartModuleHandler));
                    if (isNotHandler)
                        continue;

                    var attributes = type.GetCustomAttributes(typeof(InactivePartModuleHandlerAttribute), false);
                    if (attributes.Any())
                    {
                        var attribute = (InactivePartModuleHandlerAttribute)attributes[0];
                        DebugHelper.Debug("[InactiveModulesRuntimeVesselHandler::RegisterModules] Found handler type {0}, part module type {1}", type.FullName, attribute.PartModuleName);
                        // A second handler for the same module name is logged and ignored.
                        if (PartModuleHanlders.ContainsKey(attribute.PartModuleName))
                        {
                            DebugHelper.Error("[InactiveModulesRuntimeVesselHandler::RegisterModules] ERROR: there is already a handler for the module {0}", attribute.PartModuleName);
                            continue;
                        }

                        RealTimeVesselHandlersFramework.CreateInitializer(type);

                        PartModuleHanlders.Add(attribute.PartModuleName, (IInactivePartModuleHandler)RealTimeVesselHandlersFramework.CreateInstance(type));
                        ModuleNames.Add(attribute.PartModuleName);
                    }
                }
            }
        }

        private static void DumpParts()
        {
            lock (typeof(InactiveModulesRuntimeVesselHandler))
            {
                if (_partsDumpCompleted)
                    return;

                DebugHelper.Debug("[InactiveModulesRuntimeVesselHandler] Parts dump");

                foreach (var part in GameDatabase.Instance.GetConfigs("PART"))
                {
                    DebugHelper.Debug("Part '{0}'", part.name);

                    foreach (var module in part.config.GetNodes("MODULE"))
                    {
                        var name = module.GetValue("name");
                        DebugHelper.Debug("\tModule: '{0}'", name);
                    }
                }

                _partsDumpCompleted = true;
            }
        }

        private void ProcessVessel(Vessel vessel, double distanceFromSun, bool isInShadow, double timeDelta)
        {
            foreach (var partSnapshot in vessel.protoVessel.protoPartSnapshots)
            {
                // EVA kerbal parts are not simulated here.
                if (partSnapshot.partName == "kerbalEVA")
                    continue;

                // Grouping keeps each module name's snapshots in their saved order, which the
                // index below relies on.
                var partGroups = partSnapshot.modules.Where(x => ModuleNames.Contains(x.moduleName)).GroupBy(x => x.moduleName);

                IDictionary<string, IList<object>> partModules;
                try
                {
                    // A part missing from the config table is logged and the table is dumped once;
                    // only that part is skipped.
                    partModules = PartModules[partSnapshot.partName];
                }
                catch (KeyNotFoundException ex)
                {
                    DebugHelper.Error("ERROR: part '{0}' not found\r\n{1}", partSnapshot.partName, ex.ToString());
                    DumpParts();
                    continue;
                }

                foreach (var partGroup in partGroups)
                {
                    var handler = PartModuleHanlders[partGroup.Key];
                    var config = partModules[partGroup.Key];
                    // i counts only modules of this name, e.g. the second ModuleGenerator on a
                    // part gets config[1].
                    var i = 0;
                    foreach (var protoPartModuleSnapshot in partGroup)
                    {
                        handler.ProcessVesselModule(vessel, distanceFromSun, isInShadow, timeDelta, protoPartModuleSnapshot.moduleValues, config[i]);
                        i++;
                    }
                }
            }
        }

        protected override void OnProcessVessel(Vessel vessel, double timeDelta)
        {
            base.OnProcessVessel(vessel, timeDelta);

            ProcessVessel(vessel, timeDelta);
        }

        private void ProcessVessel(Vessel vessel, double timeDelta)
        {
            // Loaded and EVA vessels are left alone; only the rest are simulated.
            if (vessel.loaded || vessel.vesselType == VesselType.EVA)
            {
                return;
            }

            var bodies = FlightGlobals.fetch.bodies;
            var sunPos = _sun.position;
            var vesselPos = vessel.GetWorldPos3D();
            var sunToVesselLength = (vesselPos - sunPos).magnitude;

            var isInShadow = false;

            foreach (var body in bodies)
            {
                if (ReferenceEquals(body, _sun))
                    continue;

                var sunToBody = body.position - sunPos;
                var distance = sunToBody.magnitude;

                // Only bodies no farther from the sun than the vessel can block it, and equal
                // distance still counts.
                if (distance > sunToVesselLength)
                    continue;

                // This is the angle the body's radius subtends as seen from the sun's centre, e.g.
                // radius 1000 at distance 100000 gives atan(0.01) ≈ 0.01 rad.
                var radiusAngle = Math.Atan(body.Radius / distance);
                var angleToVessel = Vector3d.Dot(sunToBody.normalized, (vesselPos - sunPos).normalized);
                // Rounding can push the dot product of unit vectors just past ±1, and Acos would
                // then return NaN, which never compares as shadowed.
                if (angleToVessel > 1.0)
                    angleToVessel = 1.0;
                if (angleToVessel < -1.0)
                    angleToVessel = -1.0;
                angleToVessel = Math.Acos(angleToVessel);

                // The vessel is shadowed when its direction from the sun lies within that angle,
                // e.g. 0.005 rad against 0.01; the sun's own size is not considered.
                if (angleToVessel <= radiusAngle)
                {
                    isInShadow = true;
                    break;
                }
            }


            // The distance passed on runs from the sun's centre to the vessel, in world units.
            ProcessVessel(vessel, sunToVesselLength, isInShadow, timeDelta);
        }
    }
}
