/*
 * Holds a command part's input rates from its RESOURCE nodes; the list starts empty and the loader
 * fills it in place.
 */
using System.Collections.Generic;

namespace RealTimeModules.InactiveModules
{
    public class CommandModulePartConfig
    {
        public IList<ModuleGenerator.GeneratorResource> Inputs { get; private set; }

        public CommandModulePartConfig()
        {
            Inputs = new List<ModuleGenerator.GeneratorResource>();
        }
    }
}
