/*
 * Holds one panel's power curve, keyed by sun distance, and its base charge rate.
 */
namespace RealTimeModules.InactiveModules
{
    public class SolarPanelConfig
    {
        public FloatCurve PowerCurve { get; set; }
        public double ChargeRate { get; set; }
    }
}
