/*
 * Drives the vessel handler framework in the tracking station. Start initializes handlers for
 * TrackingStation, FixedUpdate runs vessel processing on each physics step, and OnDestroy shuts
 * the framework down; a new instance is made on every scene load.
 */
using UnityEngine;

namespace RealTimeModules
{
    [KSPAddon(KSPAddon.Startup.TrackingStation, false)]
    public class RealTimeTrackingStationModule : MonoBehaviour
    {
        public void Start()
        {
            DebugHelper.Debug("RealTimeTrackingStationModule::Start");

            RealTimeVesselHandlersFramework.InitializeHandlers(KSPAddon.Startup.TrackingStation);
        }

        public void FixedUpdate()
        {
            RealTimeVesselHandlersFramework.RunFixedUpdateForVessels();
        }

        public void OnDestroy()
        {
            DebugHelper.Debug("RealTimeTrackingStationModule::OnDestroy");

            RealTimeVesselHandlersFramework.Shutdown();
        }
    }
}
