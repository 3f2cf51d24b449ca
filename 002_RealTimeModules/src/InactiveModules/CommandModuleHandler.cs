/*
 * Charges unloaded vessels for command parts. Each RESOURCE node in a part's ModuleCommand config
 * is read into a rate once, and on every processing step that rate times the elapsed time is drawn
 * from the vessel as ElectricCharge.
 */
namespace RealTimeModules.InactiveModules
{
    [InactivePartModuleHandler("ModuleCommand")]
    public class CommandModuleHandler : InactivePartModuleHandlerBase<CommandModulePartConfig>
    {
        private const string ResourceName_ElectricCharge = "ElectricCharge";
        private static readonly PartResourceDefinition ElectricChargeDefinition;

        static CommandModuleHandler()
        {
            // The definition is resolved once per type, so each step reuses it instead of looking
            // up the name again.
            ElectricChargeDefinition = PartResourceLibrary.Instance.GetDefinition(ResourceName_ElectricCharge);
        }

        protected override void ProcessVesselModule(Vessel vessel, double distanceFromSun, bool isInShadow, double timeDelta, ConfigNode moduleInstanceConfig, CommandModulePartConfig partModuleConfig)
        {
            foreach (var input in partModuleConfig.Inputs)
            {
                // The amount is rate times timeDelta, e.g. rate 0.05 over timeDelta 100 draws 5
                // units of ElectricCharge; only the node's rate is used here.
                VesselHelpers.DrawResource(vessel, ElectricChargeDefinition, input.rate * timeDelta);
            }
        }

        protected override CommandModulePartConfig LoadPartModuleConfig(ConfigNode node, string partName)
        {
            var result = new CommandModulePartConfig();

            var inputsNodes = node.GetNodes("RESOURCE");

            foreach (var inputNode in inputsNodes)
            {
                var input = new ModuleGenerator.GeneratorResource();
                input.Load(inputNode);
                result.Inputs.Add(input);
            }

            return result;
        }
    }
}
