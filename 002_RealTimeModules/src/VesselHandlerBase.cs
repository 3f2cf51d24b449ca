/*
 * Gives handlers overridable no-op hooks behind IVesselHandler. The explicit members forward to
 * OnInitialize and OnProcessVessel, dropping the extension object, and Priority is stored per
 * instance.
 */
using UnityEngine;

namespace RealTimeModules
{
    public class VesselHandlerBase : IVesselHandler
    {
        void IVesselHandler.Initialize(KSPAddon.Startup mode)
        {
            OnInitialize(mode);
        }

        protected virtual void OnInitialize(KSPAddon.Startup mode)
        {
        }

        void IVesselHandler.ProcessVessel(Vessel vessel, double timeDelta, object extensionObject)
        {
            OnProcessVessel(vessel, timeDelta);
        }

        protected virtual void OnProcessVessel(Vessel vessel, double timeDelta)
        {
        }

        VesselHandlerPriority IVesselHandler.Priority { get; set; }
    }
}
