/*
 * Marks a class as a vessel handler. Unless set otherwise, it has no extension type and Normal
 * priority, and a class can carry at most one.
 */
using System;

namespace RealTimeModules
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    public sealed class RealTimeVesselHandlerAttribute : Attribute
    {
        public Type ExtensionType { get; set; }
        public VesselHandlerPriority Priority { get; set; }

        public RealTimeVesselHandlerAttribute()
        {
            ExtensionType = null;
            Priority = VesselHandlerPriority.Normal;
        }
    }
}
