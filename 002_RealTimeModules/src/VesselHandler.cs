/*
 * Holds the per-vessel extension map and a generic base that turns untyped framework calls into
 * typed overridable hooks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RealTimeModules
{
    internal class VesselExtensionContainer
    {
        public IDictionary<Type, object> Extensions { get; private set; }
        public Vessel Vessel { get; private set; }
        public bool IsUpdated { get; set; }

        public VesselExtensionContainer(Vessel vessel)
        {
            Extensions = new Dictionary<Type, object>();
            Vessel = vessel;
        }
    }

    public class VesselHandlerBase<TExtension> : IVesselHandler
    {
        /// <summary>
        /// Explicitly implemented and assigned by the framework from the handler's attribute.
        /// </summary>
        VesselHandlerPriority IVesselHandler.Priority { get; set; }

        void IVesselHandler.Initialize(KSPAddon.Startup mode)
        {
            OnInitialize(mode);
        }

        protected virtual void OnInitialize(KSPAddon.Startup mode) { }

        void IVesselHandler.ProcessVessel(Vessel vessel, double timeDelta, object extensionObject)
        {
            // The extension object is cast to TExtension; handlers registered without an extension
            // receive null here.
            OnProcessVessel(vessel, timeDelta, (TExtension)extensionObject);
        }

        protected virtual void OnProcessVessel(Vessel vessel, double timeDelta, TExtension extensionObject) { }
    }
}
