/*
 * Hooks life support into the real-time vessel framework. On initialization it creates the
 * centered warning window in flight and starts the controller. Every processed vessel that is not
 * debris is passed to the controller together with that window. The static part also resolves
 * resource definitions by name. It formats remaining-time values as day/hour/minute/second strings
 * for display.
 */
using System;
using System.Linq;
using RealTimeModules;
using UnityEngine;
using UnityGUIFramework;

namespace LifeSupport
{
    [RealTimeVesselHandler(ExtensionType = typeof(VesselECLSSExtension))]
    public class LifeSupportVesselHandler : VesselHandlerBase<VesselECLSSExtension>
    {
        #region <<constants>>

        public const string ResourceName_Oxygen = "Oxygen";

        public const string ResourceName_CO2 = "CO2";

        public const string ResourceName_O2Candle = "O2 Candle";

        public const string ResourceName_MonoPropellant = "MonoPropellant";

        public const string ResourceName_Food = "Food";

        public const string ResourceName_Waste = "Waste";

        public const string ResourceName_PotableWater = "PotableWater";

        public const string ResourceName_Water = "Water";

        public const string Version = "1.0.12";

        #endregion

        static LifeSupportVesselHandler()
        {
            // Runs once when the type is first used, so the resource definitions are resolved
            // before any instance processes vessels.
            DebugHelper.Debug("lorsator's ECLSS Mod version {0} is starting up", Version);

            FindResourceDefitions();
        }

        protected override void OnInitialize(KSPAddon.Startup mode)
        {
            base.OnInitialize(mode);

            var isFlight = mode == KSPAddon.Startup.Flight;

            if (isFlight)
            {
                // The notification window exists only in flight; in other scenes the field stays
                // null and that null is what ProcessVessel receives.
                _notificationGUI = new UI.LifeSupportNotificationGUI("ECLSS Warning", LifeSupportController.Framework);

                // The window is centered on screen; for example, a 1920-pixel-wide display and a
                // 400-pixel-wide window give Left = 960 - 200 = 760.
                _notificationGUI.Left = Display.main.renderingWidth / 2 - _notificationGUI.Width / 2.0f;
                _notificationGUI.Top = Display.main.renderingHeight / 2 - _notificationGUI.Height / 2.0f;
            }

            LifeSupportController.Start(isFlight);
        }

        protected override void OnProcessVessel(Vessel vessel, double timeDelta, VesselECLSSExtension extension)
        {
            // Debris is never processed by the life-support controller.
            if (vessel.vesselType == VesselType.Debris)
            {
                return;
            }

            LifeSupportController.Instance.ProcessVessel(vessel, timeDelta, _notificationGUI, extension);
        }

        private UI.LifeSupportNotificationGUI _notificationGUI;

        internal static PartResourceDefinition OxygenResourceDefinition;
        internal static PartResourceDefinition Co2ResourceDefinition;
        internal static PartResourceDefinition O2CandleResourceDefinition;
        internal static PartResourceDefinition MonoPropellantDefinition;
        internal static PartResourceDefinition FoodDefinition;
        internal static PartResourceDefinition WasteDefinition;
        internal static PartResourceDefinition PotableWaterDefinition;
        internal static PartResourceDefinition WaterDefinition;

        internal static void FindResourceDefitions()
        {
            // Resolves four of the definitions by name; the map view calls this again on start.
            OxygenResourceDefinition = PartResourceLibrary.Instance.GetDefinition(ResourceName_Oxygen);
            Co2ResourceDefinition = PartResourceLibrary.Instance.GetDefinition(ResourceName_CO2);
            O2CandleResourceDefinition = PartResourceLibrary.Instance.GetDefinition(ResourceName_O2Candle);
            MonoPropellantDefinition = PartResourceLibrary.Instance.GetDefinition(ResourceName_MonoPropellant);
        }

        /// <summary>
        /// How long the amount lasts the crew: oxygen at Consumption per kerbal per second, a
        /// consumable at its Amount per Interval per kerbal; NaN without crew.
        /// </summary>
        internal static string FormatRemainingTime(double amount, int crewCount, string resourceName)
        {
            var time = double.NaN;
            if (crewCount > 0)
            {
                // Oxygen example: 30 units with a Consumption of 0.01 and 3 crew gives 30 / 0.03 =
                // 1000 seconds.
                if (resourceName == ResourceName_Oxygen)
                {
                    time = amount / (LifeSupportController.Consumption * crewCount);
                }
                else
                {
                    // First throws if no consumption entry matches the resource name. Example: 6
                    // units with Amount 1 per Interval 3600 and 2 crew gives 6 / 2 * 3600 = 10800
                    // seconds.
                    var consumption = LifeSupportController.Consumptions.First(x => x.Resource == resourceName);
                    time = amount / (consumption.Amount * crewCount) * consumption.Interval;
                }
            }
            return FormatTime(time);
        }

        internal static string FormatTime(double time, bool isInAtmosphere = false)
        {
            // The special cases are tested in order: negative, zero, infinite, then NaN; NaN fails
            // the first two comparisons, so it reaches its own branch.
            if (time < 0)
            {
                return "Infinite - Positive Trend";
            }

            if (time == 0)
            {
                return "Infinite";
            }

            if (double.IsInfinity(time))
            {
                return "Infinite 2";
            }

            if (double.IsNaN(time))
            {
                return "N/A (No Crew Present)";
            }

            // Days are not capped at any unit above them; for example, 90061 seconds formats as
            // "1d 1h 1m 1s".
            var sp = TimeSpan.FromSeconds(time);
            var result = string.Format("{0}d {1}h {2}m {3}s", sp.Days, sp.Hours, sp.Minutes, sp.Seconds);

            if (isInAtmosphere)
            {
                result += "(Atmosphere)";
            }

            return result;
        }
    }
}
