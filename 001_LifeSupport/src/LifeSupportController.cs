/*
 * Holds the life-support settings and applies oxygen use to one vessel per call. The static
 * constructor reads tuning values from the first LifeSupportConfig node in the game database, or
 * uses built-in values when there is none; Start creates the shared Instance and Stop clears it.
 * ProcessVessel refreshes the vessel's extension with oxygen and CO2 figures and time estimates.
 * Then, for a crewed vessel that is neither splashed down nor in breathable atmosphere, it draws
 * oxygen, burns a candle or queues crew death when oxygen runs out, adds CO2, and raises one-time
 * warnings as the remaining time falls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LifeSupport.UI;
using RealTimeModules;
using UnityEngine;
using UnityGUIFramework;

namespace LifeSupport
{
    public class LifeSupportController
    {
        internal static LifeSupportController Instance;
        internal static LifeSupportScenarioModule ScenarioModule;
        /// <summary>
        /// Shared by the windows that are given it, such as the EVA status window.
        /// </summary>
        internal static readonly GUIFramework Framework = new GUIFramework();

        public const string WarningText = "Warning!\r\nOxygen level on your vessel '{0}' has dropped below warning threshold. Oxygen will deplete in {1}.";
        public const string FinalWarningText = "Warning!\r\nOxygen level on your vessel '{0}' has dropped below final warning threshold. Oxygen will deplete in {1}.\r\nImmediately refill the oxygen or land it inside atmosphere, or the crew will DIE!";

        static LifeSupportController()
        {
            // Only the first LifeSupportConfig node is used; any later ones are ignored.
            var configNode = GameDatabase.Instance.GetConfigNodes("LifeSupportConfig").FirstOrDefault();
            DebugHelper.Debug("Config node is {0}", configNode != null ? "found" : "not found");
            if (configNode != null)
            {
                // These per-key defaults apply when a key is missing from the node, and two of
                // them differ from the no-node branch: Consumption 6.366e-3 against 1e-4, and
                // Co2Production 0.73 against 0.8.
                Consumption = configNode.GetSetting("Consumption", 6.366e-3);
                Co2Production = configNode.GetSetting("CO2Production", 0.73);
                WarningThreshold = configNode.GetSetting("WarningThreshold", 0.25);
                FinalWarningThreshold = configNode.GetSetting("FinalWarningThreshold", 0.05);
                CandleO2Amount = configNode.GetSetting("CandleO2Amount", 137.5);
                EVAOxygenAmount = configNode.GetSetting("EVAOxygenAmount", 137.5);
                ThreadingDebug = configNode.GetSetting("ThreadingDebug", 0);
                EVAPropellantAmount = configNode.GetSetting("EVAPropellantAmount", 20.0);
                FoodConsumptionPerMeal = configNode.GetSetting("FoodConsumptionPerMeal", 1.0);
                FoodConsumptionIntervalHours = configNode.GetSetting("FoodConsumptionIntervalHours", 3.0);
                NoFoodTimeoutDays = configNode.GetSetting("NoFoodTimeoutDays", 7.0);
                WaterConsumptionPerMeal = configNode.GetSetting("WaterConsumptionPerMeal", 0.2);
                WaterConsumptionIntervalHours = configNode.GetSetting("WaterConsumptionIntervalHours", 1.5);
                NoWaterTimeoutDays = configNode.GetSetting("NoWaterTimeoutDays", 3.0);
                // Each nested Consumption node becomes one extra consumable, so Consumption names
                // both a value and a child node here.
                Consumptions = configNode.GetNodes("Consumption").Select(x => new Consumption(x)).ToList();
            }
            else
            {
                Consumption = 1e-4;
                Co2Production = 0.8;
                WarningThreshold = 0.25;
                FinalWarningThreshold = 0.05;
                CandleO2Amount = 137.5;
                EVAOxygenAmount = 137.5;
                ThreadingDebug = 0;
                EVAPropellantAmount = 20.0;
                FoodConsumptionPerMeal = 1;
                FoodConsumptionIntervalHours = 3;
                NoFoodTimeoutDays = 7;
                WaterConsumptionPerMeal = 0.2;
                WaterConsumptionIntervalHours = 1.5;
                NoWaterTimeoutDays = 3;
                // Without a config there are no extra consumables, but the list is still created.
                Consumptions = new List<Consumption>();
            }
        }

        /// <summary>
        /// The consumables of the Consumption nodes of the config node, besides oxygen.
        /// </summary>
        internal static List<Consumption> Consumptions { get; private set; }

        /// <summary>
        /// The resource's icon under the plug-in's GameData folder, or null when there is none.
        /// </summary>
        internal static Texture2D LoadResourceIcon(string resourceName)
        {
            return GameDatabase.Instance.GetTexture("LifeSupport/Icons/" + resourceName, false);
        }

        /// <summary>
        /// O2 consumption per single astronaut per second
        /// </summary>
        public static double Consumption { get; set; }
        /// <summary>
        /// CO2 production per unit of consumed O2
        /// </summary>
        public static double Co2Production { get; set; }
        public static double WarningThreshold { get; set; }
        public static double FinalWarningThreshold { get; set; }
        /// <summary>
        /// Oxygen units released by burning one candle.
        /// </summary>
        public static double CandleO2Amount { get; set; }
        public static double EVAOxygenAmount { get; set; }
        public static int ThreadingDebug { get; set; }
        public static double EVAPropellantAmount { get; set; }
        public static double FoodConsumptionPerMeal { get; set; }
        public static double FoodConsumptionIntervalHours { get; set; }
        public static double NoFoodTimeoutDays { get; set; }
        public static double WaterConsumptionPerMeal { get; set; }
        public static double WaterConsumptionIntervalHours { get; set; }
        public static double NoWaterTimeoutDays { get; set; }

        public static void Start(bool enableNotifications)
        {
            DebugHelper.Debug("LifeSupportController::OnStart");
            // Each call replaces any earlier Instance.
            Instance = new LifeSupportController();
        }

        public void ProcessVessel(Vessel vessel, double dT, LifeSupportNotificationGUI notificationGUI, VesselECLSSExtension extension)
        {
            double amount, capacity, co2Amount, co2Capacity;
            vessel.GetVesselECLSSResources(out amount, out capacity, out co2Amount, out co2Capacity);

            extension.O2Amount = amount;
            extension.O2Capacity = capacity;
            extension.Co2Amount = co2Amount;
            extension.Co2Capacity = co2Capacity;

            extension.IsInAtmosphere = vessel.IsInBreatheableAtmosphere();

            // The estimate is overwritten with NaN below when no crew is aboard.
            extension.EstimatedTime = vessel.CalculateAliveTime(100);

            extension.CrewCount = vessel.GetCurrentCrewCount();
            if (extension.CrewCount == 0)
            {
                // NaN marks that there is no estimate when nobody is aboard.
                extension.EstimatedCurrentTime = extension.EstimatedTime = double.NaN;
            }
            else
            {
                // The oxygen drop since the last call; refilling makes it negative.
                var diff = extension.PreviousO2Amount - amount;
                extension.LastUpdateConsumption = diff;
                if (diff != 0)
                {
                    // Remaining oxygen divided by its rate of loss, e.g. 50 units left after
                    // losing 0.5 over a dT of 2 gives 50*2/0.5 = 200 in dT's units.
                    extension.EstimatedCurrentTime = amount*dT/diff;
                }
                else
                {
                    // No change since the last call gives 0 instead of a division by zero.
                    extension.EstimatedCurrentTime = 0d;
                }
            }
            // Stored before the early returns, so the next call measures a fresh difference even
            // when no oxygen is drawn.
            extension.PreviousO2Amount = amount;
            extension.TimeStatus = vessel.GetAliveTimeStatus(extension.CrewCount, amount, capacity);

            // Splashed vessels, vessels without crew and vessels in breathable atmosphere only get
            // the figures above; no resources move.
            if (vessel.situation == Vessel.Situations.SPLASHED)
                return;

            if (extension.CrewCount == 0)
                return;

            if (extension.IsInAtmosphere)
                return;

            // Oxygen drawn this step scales with crew and time, e.g. the default 6.366e-3 with 3
            // crew over 10 gives about 0.191; the CO2 amount is negated, just as a negative amount
            // is used below to add candle oxygen.
            var consumed = Consumption * extension.CrewCount * dT;
            var produced = -consumed * Co2Production;

            // draw resources
            double o2CandleAmount;
            double unused;
            if (!vessel.DrawResource(LifeSupportVesselHandler.OxygenResourceDefinition, consumed))
            {
                DebugHelper.Debug("Out of oxygen, checking if reserve candles present");
                // not enough O2, check if we have O2 candles left
                vessel.GetVesselResource(LifeSupportVesselHandler.O2CandleResourceDefinition, out o2CandleAmount, out unused);
                if (o2CandleAmount > 0)
                {
                    DebugHelper.Debug("Consuming 1 O2 candle, {0} remaining",o2CandleAmount-1);
                    // One candle per failed step releases CandleO2Amount minus this step's use,
                    // e.g. 137.5 - 0.191 = 137.309 added net.
                    vessel.DrawResource(LifeSupportVesselHandler.O2CandleResourceDefinition, 1);
                    vessel.DrawResource(LifeSupportVesselHandler.OxygenResourceDefinition, -CandleO2Amount + consumed);
                }
                else
                {
                    DebugHelper.Debug("Out of air, kerbals will DIE!!!");
                    // If the map camera follows this EVA vessel, it returns to its initial target
                    // before the crew is queued for death.
                    if (vessel.vesselType == VesselType.EVA && MapView.MapCamera.target.vessel == vessel)
                    {
                        MapView.MapCamera.SetTarget(MapView.MapCamera.initialTarget);
                    }
                    RealTimeVesselHandlersFramework.QueueCrewDeath(vessel);
                    DebugHelper.Debug("[LifeSupportController::ProcessVessel] killing crew");
                    // Returning skips CO2 production and the warnings for this step.
                    return;
                }
            }
            vessel.DrawResource(LifeSupportVesselHandler.Co2ResourceDefinition, produced);

            double timeLevel = vessel.GetRemainingTimeLevel();

            double warningLevel, finalWarningLevel;
            vessel.GetVesselWarningLevels(out warningLevel, out finalWarningLevel);

            bool warningDisplayed, finalWarningDisplayed;
            vessel.GetVesselWarningDisplayedStatus(out warningDisplayed, out finalWarningDisplayed);
            // When the remaining time is back above the warning level, both flags are cleared, so
            // a later drop warns again.
            if (timeLevel > warningLevel && warningDisplayed != false) // don't display warning, reset both warnings
            {
                vessel.UpdateVesselWarningDisplayedStatus(false, false);
            }
            else if (timeLevel > finalWarningLevel)  // don't display final warning, but still display warning
            {
                // Between the two levels only the final-warning flag is reset, which keeps the
                // first warning from repeating.
                if (finalWarningDisplayed)
                {
                    vessel.UpdateVesselWarningDisplayedStatus(warningDisplayed, false);
                }
            }

            // Warnings need a notification window; without one the flags stay unchanged, so the
            // warning still shows on a later call that has one.
            if (notificationGUI != null && timeLevel < warningLevel)
            {
                // The final warning is checked first and sets both flags, so crossing both levels
                // at once shows only the final message.
                if (timeLevel <= finalWarningLevel && !finalWarningDisplayed) // display final warning
                {
                    vessel.UpdateVesselWarningDisplayedStatus(true, true);
                    var text = String.Format(FinalWarningText, vessel.vesselName, LifeSupportVesselHandler.FormatTime(vessel.CalculateAliveTime(100)));
                    notificationGUI.ShowForVessel(vessel,text, true);
                }
                else if (timeLevel <= warningLevel && !warningDisplayed) // display warning
                {
                    vessel.UpdateVesselWarningDisplayedStatus(true, false);
                    var text = String.Format(WarningText, vessel.vesselName, LifeSupportVesselHandler.FormatTime(vessel.CalculateAliveTime(100)));
                    notificationGUI.ShowForVessel(vessel, text);
                }
            }
        }

        public static void Stop()
        {
            // The static settings and ScenarioModule stay in place; only Instance is cleared.
            Instance = null;
        }
    }
}
