/*
 * Runs a regenerator part module through the inactive-module framework, turning input resources
 * into output resources at rates multiplied by the time step. The attribute ties the handler to
 * modules named LifeSupportRegeneratorModule. LoadPartModuleConfig builds the rate lists from the
 * part's INPUT_RESOURCE and OUTPUT_RESOURCE nodes, and ProcessVesselModule applies them on each
 * call if the module's saved active flag is set.
 */
using System.Collections.Generic;
using System.Linq;
using RealTimeModules;
using RealTimeModules.InactiveModules;

namespace LifeSupport.InactiveModules
{
    [InactivePartModuleHandler("LifeSupportRegeneratorModule")]
    public class LifeSupportRegeneratorModuleHandler : InactivePartModuleHandlerBase<LifeSupportModulePartConfig>
    {
        protected override void ProcessVesselModule(Vessel vessel, double distanceFromSun, bool isInShadow, double timeDelta, ConfigNode moduleInstanceConfig, LifeSupportModulePartConfig partModuleConfig)
        {
            // A module without a saved generatorIsActive value counts as off.
            var isActive = moduleInstanceConfig.GetSetting("generatorIsActive", false);
            if (!isActive)
                return;

            var resourcesToConsume = partModuleConfig.Inputs;
            var resourcesToProduce = partModuleConfig.Outputs;

            // Each amount is rate times the time step, e.g. a rate of 0.002 over a step of 50
            // gives 0.1 units.
            var consumptionPackets = resourcesToConsume.Select(x => InitResourcePacket(x.name, x.rate * timeDelta)).ToList();
            var productionPackets = resourcesToProduce.Select(x => InitResourcePacket(x.name, x.rate * timeDelta)).ToList();

            vessel.ExecuteResourceTransaction(consumptionPackets, productionPackets, true, false);
        }

        private static KeyValuePair<PartResourceDefinition, double> InitResourcePacket(string resourceName, double amount)
        {
            return new KeyValuePair<PartResourceDefinition, double>(PartResourceLibrary.Instance.GetDefinition(resourceName), amount);
        }

        protected override LifeSupportModulePartConfig LoadPartModuleConfig(ConfigNode node, string partName)
        {
            var config = new LifeSupportModulePartConfig();
            var inputsNodes = node.GetNodes("INPUT_RESOURCE");
            foreach (var input in inputsNodes)
            {
                var inputResource = new ModuleGenerator.GeneratorResource();
                // Each node is parsed by the stock GeneratorResource loader, whose name and rate
                // then feed ProcessVesselModule.
                inputResource.Load(input);
                config.Inputs.Add(inputResource);
            }

            var outputsNodes = node.GetNodes("OUTPUT_RESOURCE");
            foreach (var output in outputsNodes)
            {
                var outputResource = new ModuleGenerator.GeneratorResource();
                outputResource.Load(output);
                config.Outputs.Add(outputResource);
            }

            return config;
        }
    }

    public class LifeSupportModulePartConfig
    {
        /// <summary>
        /// Both lists start empty, so a part with no resource nodes converts nothing.
        /// </summary>
        public IList<ModuleGenerator.GeneratorResource> Inputs { get; private set; }
        public IList<ModuleGenerator.GeneratorResource> Outputs { get; private set; }

        public LifeSupportModulePartConfig()
        {
            Inputs = new List<ModuleGenerator.GeneratorResource>();
            Outputs = new List<ModuleGenerator.GeneratorResource>();
        }
    }
}
