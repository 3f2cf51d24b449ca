/*
 * Adds solar charge to unloaded vessels. Each deployable panel's powerCurve and chargeRate are
 * read once per part, and on each step an extended panel outside shadow yields chargeRate scaled
 * by the curve at the vessel's sun distance.
 */
namespace RealTimeModules.InactiveModules
{
    [InactivePartModuleHandler("ModuleDeployableSolarPanel")]
    public class SolarPanelModuleHandler : InactivePartModuleHandlerBase<SolarPanelConfig>
    {
        private const string ResourceName_ElectricCharge = "ElectricCharge";
        private static readonly PartResourceDefinition ElectricChargeDefinition;

        static SolarPanelModuleHandler()
        {
            ElectricChargeDefinition = PartResourceLibrary.Instance.GetDefinition(ResourceName_ElectricCharge);
        }

        protected override void ProcessVesselModule(Vessel vessel, double distanceFromSun, bool isInShadow, double timeDelta, ConfigNode moduleInstanceConfig, SolarPanelConfig partModuleConfig)
        {
            // The shadow flag comes from one vessel-wide test, so every panel on a vessel shares
            // the same result.
            if (isInShadow)
                return;

            // Only panels saved in the EXTENDED state charge.
            string stateStr = moduleInstanceConfig.GetValue("stateString");
            string stateExtendedStr = ModuleDeployableSolarPanel.panelStates.EXTENDED.ToString();
            if (stateStr != stateExtendedStr)
                return;

            // Example: chargeRate 2 and a curve value of 0.5 give 1 per unit time, so over
            // timeDelta 30 the amount passed is -30, the opposite sign of the command module's
            // draw. The distance is narrowed to float for the curve.
            double rate_ec = partModuleConfig.ChargeRate * partModuleConfig.PowerCurve.Evaluate((float)distanceFromSun);
            VesselHelpers.DrawResource(vessel, ElectricChargeDefinition, -rate_ec * timeDelta);
        }

        protected override SolarPanelConfig LoadPartModuleConfig(ConfigNode node, string partName)
        {
            var result = new SolarPanelConfig();

            result.PowerCurve = new FloatCurve();
            // Throws if the part lacks powerCurve or chargeRate; parsing uses the invariant culture.
            result.PowerCurve.Load(node.GetNode("powerCurve"));
            result.ChargeRate = double.Parse(node.GetValue("chargeRate"), System.Globalization.CultureInfo.InvariantCulture);

            return result;
        }
    }
}
