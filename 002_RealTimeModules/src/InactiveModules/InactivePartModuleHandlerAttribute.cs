/*
 * Marks a handler class with the part module name it serves; the registry reads only the first
 * such attribute on a type.
 */
using System;

namespace RealTimeModules.InactiveModules
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = true)]
    public sealed class InactivePartModuleHandlerAttribute : Attribute
    {
        public string PartModuleName { get; private set; }

        public InactivePartModuleHandlerAttribute(string partModuleName)
        {
            PartModuleName = partModuleName;
        }
    }
}
