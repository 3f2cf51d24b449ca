/*
 * Holds a generator part's input and output rates as loaded from its config; both lists start
 * empty and are filled through their getters.
 */
using System.Collections.Generic;

namespace RealTimeModules.InactiveModules
{
    public class GeneratorModulePartConfig
    {
        public IList<ModuleGenerator.GeneratorResource> Inputs { get; private set; }
        public IList<ModuleGenerator.GeneratorResource> Outputs { get; private set; }

        public GeneratorModulePartConfig()
        {
            Inputs = new List<ModuleGenerator.GeneratorResource>();
            Outputs = new List<ModuleGenerator.GeneratorResource>();
        }
    }
}
