/*
 * Drives the vessel handler framework in the space centre scene. Start initializes handlers for
 * SpaceCentre, each physics step runs vessel processing, and OnDestroy shuts the framework down; a
 * new instance is made each time the scene loads.
 */
using UnityEngine;

namespace RealTimeModules
{
    [KSPAddon(KSPAddon.Startup.SpaceCentre, false)]
    public class RealTimeSpaceCenterModule : MonoBehaviour
    {
        public void Start()
        {
            DebugHelper.Debug("RealTimeSpaceCenterModule::Start");

            RealTimeVesselHandlersFramework.InitializeHandlers(KSPAddon.Startup.SpaceCentre);
        }

        public void FixedUpdate()
        {
            RealTimeVesselHandlersFramework.RunFixedUpdateForVessels();
        }

        public void OnDestroy()
        {
            DebugHelper.Debug("RealTimeSpaceCenterModule::OnDestroy");

            RealTimeVesselHandlersFramework.Shutdown();
        }
    }
}
