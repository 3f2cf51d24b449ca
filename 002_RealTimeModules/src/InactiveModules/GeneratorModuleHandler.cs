/*
 * Runs a generator's conversion on unloaded vessels. The INPUT_RESOURCE and OUTPUT_RESOURCE nodes
 * are read once per part, and each step scales every rate by the elapsed time and passes both
 * lists to one resource transaction on the vessel. A generator whose saved state is not active
 * does nothing.
 */
using System.Collections.Generic;
using System.Linq;

namespace RealTimeModules.InactiveModules
{
    [InactivePartModuleHandler("ModuleGenerator")]
    public class GeneratorModuleHandler : InactivePartModuleHandlerBase<GeneratorModulePartConfig>
    {
        protected override void ProcessVesselModule(Vessel vessel, double distanceFromSun, bool isInShadow, double timeDelta, ConfigNode moduleInstanceConfig, GeneratorModulePartConfig partModuleConfig)
        {
            // Read from the module's saved values, where a missing key counts as inactive.
            var generatorIsActive = Utilities.GetSetting(moduleInstanceConfig, "generatorIsActive", false);

            if (!generatorIsActive)
            {
                return;
            }

            var genInputResources = partModuleConfig.Inputs;
            var genOutputResources = partModuleConfig.Outputs;

            // Amounts are rate times timeDelta, e.g. rate 0.5 over timeDelta 20 gives 10; each
            // resource definition is looked up by name on every call.
            var inputResources = genInputResources.Select(x => InitResourcePacket(x.name, x.rate * timeDelta)).ToList();
            var outputResources = genOutputResources.Select(x => InitResourcePacket(x.name, x.rate * timeDelta)).ToList();

            VesselHelpers.ExecuteResourceTransaction(vessel, inputResources, outputResources, true, false);
        }

        private static KeyValuePair<PartResourceDefinition, double> InitResourcePacket(string resourceName, double amount)
        {
            return new KeyValuePair<PartResourceDefinition, double>(PartResourceLibrary.Instance.GetDefinition(resourceName), amount);
        }

        protected override GeneratorModulePartConfig LoadPartModuleConfig(ConfigNode node, string partName)
        {
            var result = new GeneratorModulePartConfig();

            // Inputs and outputs keep their node order, and a part with no such nodes gets empty
            // lists.
            var inputsNodes = node.GetNodes("INPUT_RESOURCE");

            foreach (var inputNode in inputsNodes)
            {
                var input = new ModuleGenerator.GeneratorResource();
                input.Load(inputNode);
                result.Inputs.Add(input);
            }

            var outputsNodes = node.GetNodes("OUTPUT_RESOURCE");

            foreach (var outputNode in outputsNodes)
            {
                var output = new ModuleGenerator.GeneratorResource();
                output.Load(outputNode);
                result.Outputs.Add(output);
            }

            return result;
        }
    }
}
