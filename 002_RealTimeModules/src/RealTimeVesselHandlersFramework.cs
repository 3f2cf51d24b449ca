/*
 * Discovers vessel handlers, builds their per-vessel state objects and runs every handler against
 * every vessel on each fixed update. Registration runs once, from the static constructor: it
 * records each attributed handler type's priority and extension type and compiles a parameterless
 * factory for each. InitializeHandlers then creates one instance per registered type, and it must
 * run before the update loop so that the handlers and the base time exist. Each
 * RunFixedUpdateForVessels call measures the elapsed universal time and rebuilds the
 * vessel-to-extension map. It runs handlers inline for loaded vessels and on the worker queue for
 * unloaded ones, waits for the workers, then logs errors and applies queued crew deaths and vessel
 * destructions on the calling thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace RealTimeModules
{
    public static class RealTimeVesselHandlersFramework
    {
        public const string Version = "1.0.12";

        /// <summary>
        /// Filled only by InitializeHandlers; RunHandlersForVessel iterates a copy of it.
        /// </summary>
        private static readonly IList<IVesselHandler> Handlers = new List<IVesselHandler>();
        /// <summary>
        /// Handler type to extension type, where the extension type may be null; its keys are the
        /// full set of registered handler types.
        /// </summary>
        private static readonly IDictionary<Type, Type> HandlerExtensions = new Dictionary<Type, Type>();
        private static readonly IDictionary<Type, VesselHandlerPriority> HandlerPriorities = new Dictionary<Type, VesselHandlerPriority>();
        private static readonly IDictionary<Type, Func<object>> TypeInitializers = new Dictionary<Type, Func<object>>();
        /// <summary>
        /// One container per vessel; RefreshExtensions adds vessels that appear in
        /// FlightGlobals.Vessels and drops ones that are gone.
        /// </summary>
        private static readonly IDictionary<Vessel, VesselExtensionContainer> VesselExtensions = new Dictionary<Vessel, VesselExtensionContainer>();
        /// <summary>
        /// The worker threads call RunHandlersForVessel for unloaded vessels; with a thread count
        /// of zero the queue uses one thread per processor.
        /// </summary>
        private static readonly ThreadedQueue<VesselExtensionContainer> Queue = new ThreadedQueue<VesselExtensionContainer>(RunHandlersForVessel, false);

        private static double _prevTime;
        /// <summary>
        /// Handlers fill these two lists during an update, possibly from worker threads, and they
        /// are acted on only after Queue.Syncronize, so every handler sees the vessel intact for
        /// the whole pass.
        /// </summary>
        private static readonly IList<Vessel> VesselsToKillCrew = new List<Vessel>();
        private static readonly IList<Vessel> VesselsToKill = new List<Vessel>();
        private static readonly IList<String> Errors = new List<String>();

        /// <summary>
        /// Set once per update before any handler runs, so inline and worker handlers all read the
        /// same delta.
        /// </summary>
        public static double TimeDelta { get; private set; }

        static RealTimeVesselHandlersFramework()
        {
            DebugHelper.Debug("RealTimeVesselHandlersFramework version {0} is starting up", Version);
            RegisterModules();
        }

        /// <summary>
        /// Each handler type is added with Dictionary.Add, so a second call throws on the first
        /// type already registered.
        /// </summary>
        internal static void RegisterModules()
        {
            DebugHelper.Debug("[RealTimeVesselHandlersFramework::RegisterModules] Scanning loaded assemblies...");

            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                foreach (var type in assembly.GetAssemblyTypes())
                {
                    if (type.GetInterfaces().All(x => x != typeof(IVesselHandler))) continue;

                    // With inherit set to false, an attribute on a base class does not register a
                    // derived handler.
                    var attributes = type.GetCustomAttributes(typeof(RealTimeVesselHandlerAttribute), false);
                    if (!attributes.Any()) continue;

                    var attribute = (RealTimeVesselHandlerAttribute)attributes[0];

                    DebugHelper.Debug("[RealTimeVesselHandlersFramework::RegisterModules] Found handler type {0}, priority {1}, extension {2}", type.FullName, attribute.Priority, (attribute.ExtensionType!=null) ? attribute.ExtensionType.FullName : "null");
                    HandlerExtensions.Add(type, attribute.ExtensionType);
                    HandlerPriorities.Add(type, attribute.Priority);
                    // Handler and extension types need a public parameterless constructor, because
                    // later creation goes only through TypeInitializers.
                    CreateInitializer(type);

                    if (attribute.ExtensionType != null)
                        CreateInitializer(attribute.ExtensionType);
                }
            }
        }

        public static object CreateInstance(Type type)
        {
            if (!TypeInitializers.ContainsKey(type))
            {
                DebugHelper.Error("[CreateInstance] unable to find initializer for type {0}", type.Name);
                return null;
            }

            return TypeInitializers[type].Invoke();
        }

        public static void CreateInitializer(Type type)
        {
            // Several handlers can share one extension type, so the factory is built only once per
            // type.
            if (TypeInitializers.ContainsKey(type)) return;

            var constructor = type.GetConstructor(Type.EmptyTypes);
            if (constructor == null)
            {
                DebugHelper.Error("Could not find default constructor for type '{0}'", type.FullName);
                return;
            }

            // The emitted body is just newobj and ret, so each call runs the constructor directly
            // with no per-call reflection; the dots are stripped from the full name to form the
            // method name.
            var method = new DynamicMethod("Init" + type.FullName.Replace(".", string.Empty), typeof(object), Type.EmptyTypes);
            var generator = method.GetILGenerator();
            generator.Emit(OpCodes.Newobj, constructor);
            generator.Emit(OpCodes.Ret);

            var initializer = (Func<object>)method.CreateDelegate(typeof(Func<object>));
            TypeInitializers.Add(type, initializer);
        }

        public static void InitializeHandlers(KSPAddon.Startup mode)
        {
            // Clearing first lets repeated calls replace the handler set instead of adding a
            // second copy.
            Handlers.Clear();
            DebugHelper.Debug("[RealTimeVesselHandlersFramework::InitializeHandlers] Initializing handlers in mode {0}", mode);
            
            foreach (var type in HandlerExtensions.Keys)
            {
                var instance = (IVesselHandler)TypeInitializers[type].Invoke();
                // Priority is assigned before Initialize, so a handler can already read it during
                // setup.
                instance.Priority = HandlerPriorities[type];
                Handlers.Add(instance);
                instance.Initialize(mode);
            }

            // Resetting the base time makes the first delta after initialization count from now
            // rather than from an earlier session.
            _prevTime = Planetarium.GetUniversalTime();
            DebugHelper.Debug("[RealTimeVesselHandlersFramework::InitializeHandlers] Initialization completed.");
        }

        private static void RunHandlersForVessel(VesselExtensionContainer container)
        {
            // The copy lets the loop keep going even if the main thread clears Handlers while
            // workers are still iterating.
            var handlers = new List<IVesselHandler>(Handlers);

            // Lower enum values run first, and OrderBy is stable, so equal priorities keep their
            // registration order.
            foreach (var handler in handlers.OrderBy(x => x.Priority))
            {
                var extensionType = HandlerExtensions[handler.GetType()];

                try
                {
                    // The extension object persists across updates for that vessel, so a handler
                    // can keep state in it; handlers without an extension type get null.
                    handler.ProcessVessel(container.Vessel, TimeDelta, extensionType != null ? container.Extensions[extensionType] : null);
                }
                catch (Exception ex)
                {
                    // Worker threads append here at the same time, which is why the lock is
                    // needed; catching per handler lets the remaining handlers for the vessel
                    // still run.
                    lock(Errors)
                        Errors.Add(ex.ToString());
                    DebugHelper.Error("ERROR: {0}", ex.ToString());
                }
            }
        }

        /// <summary>
        /// Works by mark and sweep: every container is unmarked, then each current vessel is
        /// marked, creating its container if needed, and unmarked ones are removed. For example,
        /// with containers for A, B and C and only A and C still listed, B is dropped.
        /// </summary>
        private static void RefreshExtensions()
        {
            foreach (var extensionContainer in VesselExtensions.Values)
            {
                extensionContainer.IsUpdated = false;
            }

            foreach (var vessel in FlightGlobals.Vessels)
            {
                if (!VesselExtensions.ContainsKey(vessel))
                {
                    var container = new VesselExtensionContainer(vessel);
                    
                    // Handlers that share an extension type share a single instance per vessel,
                    // because of the ContainsKey check.
                    foreach (var extensionType in HandlerExtensions.Values)
                    {
                        if (extensionType == null || container.Extensions.ContainsKey(extensionType))
                            continue;

                        container.Extensions.Add(extensionType, TypeInitializers[extensionType].Invoke());
                    }

                    VesselExtensions.Add(vessel, container);
                }

                VesselExtensions[vessel].IsUpdated = true;
            }

            // Removal goes through a copied list; the i-- keeps the index on the element that
            // shifted into the removed slot.
            var extensionList = VesselExtensions.Values.ToList();
            for (var i = 0; i < extensionList.Count; i++)
            {
                var extensionContainer = extensionList[i];
                if (!extensionContainer.IsUpdated)
                {
                    VesselExtensions.Remove(extensionContainer.Vessel);
                    extensionList.RemoveAt(i);
                    i--;
                }
            }
        }

        /// <summary>
        /// Resolves the extension through the handler's registered extension type and logs and
        /// returns null when the vessel has no container or lacks that extension.
        /// </summary>
        public static object GetVesselExtension(this Vessel vessel, Type handlerType)
        {
            if (!VesselExtensions.ContainsKey(vessel))
            {
                DebugHelper.Error("Can not find extensions container for vessel {0}", vessel.vesselName);
                return null;
            }

            var extensions = VesselExtensions[vessel];
            var extensionType = HandlerExtensions[handlerType];
            if (!extensions.Extensions.ContainsKey(extensionType))
            {
                DebugHelper.Error("Can not find extension of handler {0} for vessel {1}", handlerType.Name, vessel.vesselName);
                return null;
            }

            return extensions.Extensions[extensionType];
        }

        /// <summary>
        /// Looks up by extension type directly, without going through any handler type.
        /// </summary>
        public static T GetVesselExtensionByType<T>(this Vessel vessel) where T : class
        {
            if (!VesselExtensions.ContainsKey(vessel))
            {
                DebugHelper.Error("Can not find extensions container for vessel {0}", vessel.vesselName);
                return null;
            }

            var extensions = VesselExtensions[vessel];
            var extensionType = typeof (T);
            if (!extensions.Extensions.ContainsKey(extensionType))
            {
                DebugHelper.Error("Can not find extension {0} for vessel {1}", extensionType.Name, vessel.vesselName);
                return null;
            }

            return (T)extensions.Extensions[extensionType];
        }

        /// <summary>
        /// The result is cast to T, so a null lookup stays null and a mismatched T throws
        /// InvalidCastException.
        /// </summary>
        public static T GetVesselExtension<T>(this Vessel vessel, Type handlerType) where T : class
        {
            return (T)vessel.GetVesselExtension(handlerType);
        }

        public static T GetVesselExtension<T, THandler>(this Vessel vessel) where T : class
        {
            return vessel.GetVesselExtension<T>(typeof(THandler));
        }

        public static void RunFixedUpdateForVessels()
        {
            var time = Planetarium.GetUniversalTime();
            TimeDelta = (time - _prevTime);
            _prevTime = time;
            // A zero delta, such as a repeat call at the same universal time, skips the whole
            // pass, including clearing the lists.
            if (TimeDelta == 0) return;

            VesselsToKillCrew.Clear();
            VesselsToKill.Clear();
            Errors.Clear();

            // Every vessel must have a container before the VesselExtensions[vessel] lookups
            // below.
            RefreshExtensions();
            var vesselList = FlightGlobals.Vessels;

            var loadedVessels = new List<Vessel>();
            for (var i = 0; i < vesselList.Count; i++)
            {
                var vessel = vesselList[i];
                // Loaded vessels are processed on the calling thread, and unloaded ones go to the
                // workers, which may already be running while the loop continues.
                if (vessel.loaded)
                    loadedVessels.Add(vessel);
                else
                    Queue.Enqueue(VesselExtensions[vessel]);
            }

            for (var i = 0; i < loadedVessels.Count; i++)
                RunHandlersForVessel(VesselExtensions[loadedVessels[i]]);

            // Blocks until the workers have drained the queue, so the error and kill lists are
            // complete by the time they are read below.
            Queue.Syncronize();

            if (Errors.Count > 0)
            {
                foreach (var error in Errors)
                {
                    DebugHelper.Error("ERROR: {0}", error);
                }
            }

            // Crews are killed before any vessel in the destruction list is destroyed.
            if (VesselsToKillCrew.Count > 0)
            {
                for (var i = 0; i < VesselsToKillCrew.Count; i++)
                {
                    DebugHelper.Debug("About to kill vessel '{0}'", VesselsToKillCrew[i].vesselName);
                    VesselHelpers.KillCrew(VesselsToKillCrew[i]);
                }
            }

            if (VesselsToKill.Count > 0)
            {
                for (var i = 0; i < VesselsToKill.Count; i++)
                {
                    DebugHelper.Debug("About to kill vessel '{0}'", VesselsToKill[i].vesselName);
                    VesselHelpers.DestoryVessel(VesselsToKill[i]);
                }
            }
        }

        public static void Shutdown()
        {
            Handlers.Clear();
            // Waits for already enqueued vessels to finish; the worker threads keep running and
            // waiting for new items.
            Queue.Syncronize();
        }

        public static void QueueCrewDeath(Vessel vessel)
        {
            // The lock lets handlers on worker threads queue vessels at the same time; the crew is
            // killed only after the current update's handlers finish.
            lock(VesselsToKillCrew)
                VesselsToKillCrew.Add(vessel);
        }

        public static void QueueVesselDestruction(Vessel vessel)
        {
            lock(VesselsToKill)
                VesselsToKill.Add(vessel);
        }
    }
}
