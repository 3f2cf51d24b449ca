/*
 * Ties the vessel handler framework to the flight scene. Start initializes handlers for Flight,
 * FixedUpdate runs vessel processing on each physics step, and OnDestroy shuts the framework down;
 * KSPAddon's false makes a new instance on every scene load.
 */
using UnityEngine;

namespace RealTimeModules
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class RealTimeFlightModule : MonoBehaviour
    {
        public void Start()
        {
            DebugHelper.Debug("RealTimeFlightModule::Start");

            RealTimeVesselHandlersFramework.InitializeHandlers(KSPAddon.Startup.Flight);
        }

        public void FixedUpdate()
        {
            RealTimeVesselHandlersFramework.RunFixedUpdateForVessels();
        }

        public void OnDestroy()
        {
            DebugHelper.Debug("RealTimeFlightModule::OnDestroy");

            RealTimeVesselHandlersFramework.Shutdown();
        }
    }
}
