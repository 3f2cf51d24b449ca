/*
 * Extension methods on Vessel that turn oxygen stores and crew count into survival times and
 * warning states, and that read or write per-vessel warning settings. Resource totals come from
 * GetVesselResource with the oxygen and CO2 definitions held by LifeSupportVesselHandler. Time
 * estimates divide oxygen by LifeSupportController.Consumption times crew count. Warning settings
 * live on LifeSupportEVAModule: for packed, unloaded vessels they are read from or written to the
 * saved proto snapshot's module values, otherwise the live part modules are used.
 * GetAliveTimeStatus calls GetVesselWarningLevels, so the module's thresholds decide the status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RealTimeModules;
using UnityEngine;
using UnityGUIFramework;

namespace LifeSupport
{
    public static class LifeSupportVesselHelpers
    {
        private const double Epsilon = 1e-10;

        /// <summary>
        /// Fills both the oxygen and the CO2 amount/capacity pairs in one call.
        /// </summary>
        internal static void GetVesselECLSSResources(this Vessel vessel, out double oxygenCount, out double oxygenCapacity,
            out double co2Count, out double co2Capacity)
        {
            vessel.GetVesselResource(LifeSupportVesselHandler.OxygenResourceDefinition, out oxygenCount, out oxygenCapacity);
            vessel.GetVesselResource(LifeSupportVesselHandler.Co2ResourceDefinition, out co2Count, out co2Capacity);
        }
        /// <summary>
        /// Returns true only when the reference body has an oxygen-bearing atmosphere and the
        /// vessel is at or below one fifth of its maximum atmosphere altitude; e.g. a 50,000
        /// maximum gives a 10,000 cutoff.
        /// </summary>
        internal static bool IsInBreatheableAtmosphere(this Vessel vessel)
        {
            CelestialBody body = vessel.orbit.referenceBody;

            if (!body.atmosphere || !body.atmosphereContainsOxygen)
            {
                return false;
            }

            // Check for 1/5 of atmosphere height because atmosphere is very curvy.
            if ((vessel.altitude > (body.maxAtmosphereAltitude / 5.0f)))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Time left from the current oxygen amount: percent scales the stock, so 50 uses half of
        /// it, and the result is oxygen divided by Consumption times crew count. An uncrewed vessel
        /// skips the division and returns NaN.
        /// </summary>
        internal static double CalculateAliveTime(this Vessel vessel, double percent = 100.0)
        {
            int crewCount = vessel.GetCurrentCrewCount();

            double value = Double.NaN;

            double oxygenAmount;
            double oxygenCapacity = -1;


            vessel.GetVesselResource(LifeSupportVesselHandler.OxygenResourceDefinition, out oxygenAmount, out oxygenCapacity);

            if (crewCount > 0)
            {
                value = (oxygenAmount * (percent / 100)) / (LifeSupportController.Consumption * crewCount);
            }

            return value;
        }

        /// <summary>
        /// Same as CalculateAliveTime but uses oxygen capacity, giving the time a full supply would
        /// last; NaN when uncrewed.
        /// </summary>
        internal static double CalculateMaximumAliveTime(this Vessel vessel, double percent = 100.0)
        {
            int crewCount = vessel.GetCurrentCrewCount();

            double value = Double.NaN;

            double oxygenAmount;
            double oxygenCapacity;

            vessel.GetVesselResource(LifeSupportVesselHandler.OxygenResourceDefinition, out oxygenAmount, out oxygenCapacity);

            if (crewCount > 0)
            {
                value = (oxygenCapacity * (percent / 100)) / (LifeSupportController.Consumption * crewCount);
            }

            return value;
        }

        /// <summary>
        /// Oxygen left as a percentage of full-supply time, rounded to one decimal; crew count and
        /// Consumption cancel out, so 30 of 120 units gives 25.0. Uncrewed vessels report 100.
        /// </summary>
        internal static double GetRemainingTimeLevel(this Vessel vessel)
        {
            int crewCount = vessel.GetCurrentCrewCount();

            if (crewCount == 0)
                return 100;

            double oxygenAmount;
            double oxygenCapacity;

            vessel.GetVesselResource(LifeSupportVesselHandler.OxygenResourceDefinition, out oxygenAmount, out oxygenCapacity);


            double maxRemain = oxygenCapacity / (LifeSupportController.Consumption * crewCount);
            double remain = oxygenAmount / (LifeSupportController.Consumption * crewCount);

            return Math.Round((remain * 100) / maxRemain, 1);
        }

        /// <summary>
        /// Gathers crew count and oxygen figures, then delegates to the overload below.
        /// </summary>
        internal static TimeStatus GetAliveTimeStatus(this Vessel vessel)
        {
            int crewCount = vessel.GetCurrentCrewCount();

            double oxygenAmount;
            double oxygenCapacity;

            vessel.GetVesselResource(LifeSupportVesselHandler.OxygenResourceDefinition, out oxygenAmount, out oxygenCapacity);

            return GetAliveTimeStatus(vessel, crewCount, oxygenAmount, oxygenCapacity);
        }

        /// <summary>
        /// Compares remaining time with the thresholds as percentages of maximum time; crew and
        /// Consumption cancel, so with levels 25 and 5, an amount of 20 out of 100 is 20% and gives
        /// Warning, while 4 out of 100 gives FinalWarning.
        /// </summary>
        internal static TimeStatus GetAliveTimeStatus(this Vessel vessel, int crewCount, double oxAmount, double oxCapacity)
        {
            var remainTime = oxAmount / (LifeSupportController.Consumption * crewCount);
            var maxRemainTime = oxCapacity / (LifeSupportController.Consumption * crewCount);

            double warningLevel, finalWarningLevel;

            vessel.GetVesselWarningLevels(out warningLevel, out finalWarningLevel);

            // The lower, final threshold is tested first, so a value below both reports
            // FinalWarning rather than Warning.
            if (remainTime < (finalWarningLevel / 100d) * maxRemainTime)
                return TimeStatus.FinalWarning;

            if (remainTime < (warningLevel / 100d) * maxRemainTime)
                return TimeStatus.Warning;

            return TimeStatus.Normal;
        }

        /// <summary>
        /// Defaults are 25% and 5% of maximum alive time; a vessel without a LifeSupportEVAModule
        /// keeps them.
        /// </summary>
        internal static void GetVesselWarningLevels(this Vessel vessel, out double warningLevel, out double finalWarningLevel)
        {
            warningLevel = 25;
            finalWarningLevel = 5;

            // Fetch config directly because LifeSupportEVAModule doesn't update correctly in Tracking station

            if (vessel.packed && !vessel.loaded)
            {
                // An unloaded vessel has no live modules, so the first LifeSupportEVAModule in the
                // saved part snapshots supplies the values, with the same numbers as the built-in
                // defaults passed to GetSetting.
                var module = vessel.protoVessel.protoPartSnapshots.SelectMany(x => x.modules)
                                .FirstOrDefault(x => x.moduleName == "LifeSupportEVAModule");

                if (module != null)
                {
                    warningLevel = Utilities.GetSetting(module.moduleValues, "WarningLevel", 25.0);
                    finalWarningLevel = Utilities.GetSetting(module.moduleValues, "FinalWarningLevel", 5.0);
                }
            }
            else
            {
                // A loaded vessel uses the fields of its first live module.
                var module = vessel.FindPartModulesImplementing<LifeSupportEVAModule>().FirstOrDefault();

                if (module != null)
                {
                    warningLevel = module.WarningLevel;
                    finalWarningLevel = module.FinalWarningLevel;
                }
            }
        }

        #region NonStock

        /// <summary>
        /// Both flags default to true when no LifeSupportEVAModule exists, but to false when a saved
        /// module lacks the setting.
        /// </summary>
        internal static void GetVesselWarningDisplayedStatus(this Vessel vessel, out bool warningDisplayed, out bool finalWarningDisplayed)
        {
            warningDisplayed = true;
            finalWarningDisplayed = true;
            
            // Same packed/unloaded split as GetVesselWarningLevels, reading only the first module
            // found.
            if (vessel.packed && !vessel.loaded)
            {
                var module = vessel.protoVessel.protoPartSnapshots.SelectMany(x => x.modules)
                                   .FirstOrDefault(x => x.moduleName == "LifeSupportEVAModule");

                if (module != null)
                {
                    warningDisplayed = Utilities.GetSetting(module.moduleValues, "WarningDisplayed", false);
                    finalWarningDisplayed = Utilities.GetSetting(module.moduleValues, "FinalWarningDisplayed", false);
                }
            }
            else
            {
                var module = vessel.FindPartModulesImplementing<LifeSupportEVAModule>().FirstOrDefault();

                if (module != null)
                {
                    warningDisplayed = module.WarningDisplayed;
                    finalWarningDisplayed = module.FinalWarningDisplayed;
                }
            }
        }

        /// <summary>
        /// Writes the flags to every LifeSupportEVAModule on the vessel, in the saved snapshot when
        /// unloaded, so the state stays consistent across parts.
        /// </summary>
        internal static void UpdateVesselWarningDisplayedStatus(this Vessel vessel, bool warningDisplayed, bool finalWarningDisplayed)
        {
            if (vessel.packed && !vessel.loaded)
            {
                // Every matching snapshot module is changed, and the values are written as
                // "True"/"False" strings from bool.ToString.
                var modules = vessel.protoVessel.protoPartSnapshots.SelectMany(x => x.modules)
                                    .Where(x => x.moduleName == "LifeSupportEVAModule").ToList();

                DebugHelper.Debug("Updating vessel '{0}': {1} modules found", vessel.vesselName, modules.Count);

                foreach (var module in modules)
                {
                    Utilities.AddOrSetNodeValue(module.moduleValues, "WarningDisplayed", warningDisplayed.ToString());
                    DebugHelper.Debug("WarningDisplayed = {0}", module.moduleValues.GetValue("WarningDisplayed"));

                    Utilities.AddOrSetNodeValue(module.moduleValues, "FinalWarningDisplayed", finalWarningDisplayed.ToString());
                    DebugHelper.Debug("FinalWarningDisplayed = {0}", module.moduleValues.GetValue("FinalWarningDisplayed"));
                }
            }
            else
            {
                List<LifeSupportEVAModule> modules = vessel.FindPartModulesImplementing<LifeSupportEVAModule>();

                foreach (var module in modules)
                {
                    module.WarningDisplayed = warningDisplayed;
                    module.FinalWarningDisplayed = finalWarningDisplayed;
                }
            }
        }

        #endregion

        /// <summary>
        /// Returns the per-vessel VesselECLSSExtension whose values MapViewGUIController copies
        /// into its window each frame.
        /// </summary>
        internal static VesselECLSSExtension GetVesselInfo(this Vessel vessel)
        {
            return vessel.GetVesselExtensionByType<VesselECLSSExtension>();
        }
    }
}
