/*
 * Exercises the life-support plug-in end to end: each game test loads a save built from short
 * text, enters a scene, steps frames through the host and then checks resource amounts, crew
 * status, saved module values or the lines the GUI drew. Expected oxygen figures are built from
 * Breath and Co2Ratio, one breath per crew member per frame, so a change to the configured rates
 * shows up here first. The tests that drive the game begin with Start, StartWithScenarios or
 * EvaScene, which load a fresh save into the shared static game state.
 */
using System.Collections.Generic;
using System.Linq;
using LifeSupport.UI;
using RealTimeModules;
using StandIn;
using UnityGUIFramework;
using Xunit;
using static LifeSupport.Tests.TestGame;

namespace LifeSupport.Tests
{
    public class LifeSupportTests
    {
        /// <summary>
        /// Oxygen one crew member draws per one-second frame in these expectations; it must equal
        /// LifeSupportController.Consumption, which ConfigurationIsReadAtStartUp checks.
        /// </summary>
        private const double Breath = 0.006366;
        /// <summary>
        /// CO2 produced per unit of oxygen breathed, matching LifeSupportController.Co2Production;
        /// two crew over ten frames give 2 × 10 × 0.006366 × 0.85 ≈ 0.1082 CO2.
        /// </summary>
        private const double Co2Ratio = 0.85;

        /// <summary>
        /// Builds an mk1pod holding the given Oxygen out of 100 and an empty CO2 tank of 100, with
        /// the crew entry placed first when a name is given and any extra blocks, such as Flags,
        /// after the resources.
        /// </summary>
        private static string Pod(string crew, double oxygen, params string[] more)
        {
            var children = new List<string> { Res("Oxygen", oxygen, 100), Res("CO2", 0, 100) };
            if (crew != null) children.Insert(0, Crew(crew));
            return Part("mk1pod", children.Concat(more).ToArray());
        }

        /// <summary>
        /// Module block presetting the EVA module's levels of 25 and 5 and both warning flags; the
        /// bools format as True or False, the same text the save holds later.
        /// </summary>
        private static string Flags(bool warning, bool final)
        {
            return Module("LifeSupportEVAModule", "WarningLevel = 25", "FinalWarningLevel = 5", "WarningDisplayed = " + warning, "FinalWarningDisplayed = " + final);
        }

        /// <summary>
        /// Ship, the first vessel, is the active one while Station lies farther out, so both
        /// breathe by the per-crew rate; Wreck is typed as debris and must keep its oxygen despite
        /// its crew.
        /// </summary>
        [Fact]
        public void CrewedVesselsBreatheLoadedOrNotButDebrisDoesNot()
        {
            Start(GameScenes.FLIGHT,
                Vessel("Ship", 100000, "", Part("mk1pod", Crew("Jeb"), Crew("Bill"), Res("Oxygen", 100, 100), Res("CO2", 0, 100))),
                Vessel("Station", 500000, "", Pod("Bob", 100)),
                Vessel("Wreck", 900000, "type = Debris", Pod("Val", 100)));

            Host.RunFrames(10, 1);

            // Two crew over ten frames take 20 × Breath ≈ 0.1273 oxygen from the ship's 100.
            Assert.Equal(100 - Breath * 2 * 10, Amount(Find("Ship"), "Oxygen"), 9);
            Assert.Equal(Breath * 2 * 10 * Co2Ratio, Amount(Find("Ship"), "CO2"), 9);
            Assert.Equal(100 - Breath * 10, Amount(Find("Station"), "Oxygen"), 9);
            Assert.Equal(100, Amount(Find("Wreck"), "Oxygen"));
            NoExceptions();
        }

        /// <summary>
        /// Candle has no oxygen but two candles; Empty has neither oxygen nor candles.
        /// </summary>
        [Fact]
        public void CandleRefillsOxygenAndWithoutEitherTheCrewDies()
        {
            Start(GameScenes.SPACECENTER,
                Vessel("Candle", 100000, "", Part("mk1pod", Crew("Jeb"), Res("Oxygen", 0, 200), Res("O2 Candle", 2, 2))),
                Vessel("Empty", 500000, "", Pod("Bob", 0)));

            Host.RunFrames(1, 1);

            // One frame burns a single candle into the empty 200 tank for 137.5 oxygen, the
            // CandleO2Amount, and the crew then breathes once from it.
            Assert.Equal(137.5 - Breath, Amount(Find("Candle"), "Oxygen"), 9);
            Assert.Equal(1, Amount(Find("Candle"), "O2 Candle"), 9);
            Assert.Equal(1, Find("Candle").GetCurrentCrewCount());
            // With nothing to breathe, the crew is removed from the vessel and marked dead in the
            // roster.
            Assert.Equal(0, Find("Empty").GetCurrentCrewCount());
            Assert.Equal(ProtoCrewMember.RosterStatus.Dead, HighLogic.CurrentGame.CrewRoster["Bob"].rosterStatus);
        }

        /// <summary>
        /// Low flies at 10 km and Splashed sits in water, so neither draws oxygen; High at 20 km
        /// draws five breaths over five frames, placing the breathable-air cutoff between those two
        /// altitudes for these expectations.
        /// </summary>
        [Fact]
        public void NothingIsDrawnSplashedOrInBreathableAir()
        {
            Start(GameScenes.SPACECENTER,
                Vessel("Low", 10000, "sit = FLYING", Pod("Jeb", 50)),
                Vessel("Splashed", 100000, "sit = SPLASHED", Pod("Bob", 50)),
                Vessel("High", 20000, "sit = FLYING", Pod("Val", 50)));

            Host.RunFrames(5, 1);

            Assert.Equal(50, Amount(Find("Low"), "Oxygen"));
            Assert.Equal(50, Amount(Find("Splashed"), "Oxygen"));
            Assert.Equal(50 - 5 * Breath, Amount(Find("High"), "Oxygen"), 9);
        }

        [Fact]
        public void LowOxygenPausesTheGameWithAWarningUntilIgnored()
        {
            // 20 of 100 oxygen trips the yellow warning on the first frame but not the final one.
            Start(GameScenes.FLIGHT, Vessel("Ship", 100000, "", Pod("Jeb", 20)));

            Host.RunFrames(1);

            var module = Find("Ship").FindPartModulesImplementing<LifeSupportEVAModule>().Single();
            Assert.True(module.WarningDisplayed);
            Assert.False(module.FinalWarningDisplayed);
            Assert.Contains(Window("ECLSS Warning"), x => x.Contains("'Ship' has dropped below warning threshold") && x.Contains(" yellow"));
            // Ship is the active vessel, and its warning shows Switch to vessel only as disabled.
            Assert.Contains(Window("ECLSS Warning"), x => x.Contains("Button \"Switch to vessel\" (disabled)"));
            // While the warning is up the game stays paused, so universal time does not move over
            // five more frames.
            Assert.True(FlightDriver.Pause);
            var ut = Planetarium.GetUniversalTime();
            Host.RunFrames(5);
            Assert.Equal(ut, Planetarium.GetUniversalTime());

            // Ignore unpauses at once, and the window is absent from the frame after.
            Click("ECLSS Warning", "Ignore");
            Assert.False(FlightDriver.Pause);
            Host.RunFrames(1);
            Assert.Empty(Window("ECLSS Warning"));
            NoExceptions();
        }

        [Fact]
        public void SavedModulesGetTheFinalWarningAndTheirFlagsResetAboveTheLevel()
        {
            // Far sits at 4 of 100, under the final level of 5; Farther at 50 is above both levels
            // but carries stale True flags; Quiet has no saved module; Ship is full.
            Start(GameScenes.FLIGHT,
                Vessel("Ship", 100000, "", Pod("Jeb", 100)),
                Vessel("Far", 500000, "", Pod("Bob", 4, Flags(false, false))),
                Vessel("Farther", 900000, "", Pod("Val", 50, Flags(true, true))),
                Vessel("Quiet", 1300000, "", Pod("Bill", 4)));

            Host.RunFrames(1);

            var far = Find("Far").protoVessel.protoPartSnapshots[0].modules[0].moduleValues;
            // One frame sets both of Far's saved flags, straight through the snapshot's module
            // values.
            Assert.Equal(new[] { "True", "True" }, new[] { far.GetValue("WarningDisplayed"), far.GetValue("FinalWarningDisplayed") });
            var farther = Find("Farther").protoVessel.protoPartSnapshots[0].modules[0].moduleValues;
            // Farther's flags are cleared because its oxygen is back above the levels.
            Assert.Equal(new[] { "False", "False" }, new[] { farther.GetValue("WarningDisplayed"), farther.GetValue("FinalWarningDisplayed") });
            var window = Window("ECLSS Warning");
            // The bare title, with no count of further notifications, shows only Far's warning is
            // queued.
            Assert.Equal("[ECLSS Warning]", window[0]);
            Assert.Contains(window, x => x.Contains("'Far' has dropped below final warning threshold") && x.Contains(" red"));
        }

        [Fact]
        public void FurtherWarningsQueueAndSwitchToVesselFocusesIt()
        {
            Start(GameScenes.FLIGHT, Vessel("Ship", 100000, "", Pod("Jeb", 100)), Vessel("Far", 500000, "", Pod("Bob", 100)));
            var notification = new LifeSupportNotificationGUI("Alert", new GUIFramework());
            // The first notification is passed true and drawn red; the second waits behind it and
            // is counted in the title.
            notification.ShowForVessel(Find("Ship"), "first", true);
            notification.ShowForVessel(Find("Far"), "second");
            Host.RunFrames(1);
            Assert.Contains(Window("Alert"), x => x.Contains("\"first\" red"));
            Assert.Equal("[Alert (1 more notification)]", Window("Alert")[0]);

            // Ignoring moves on to the queued one in yellow, and the game stays paused for it.
            Click("Alert", "Ignore");
            Host.RunFrames(1);
            Assert.Equal("[Alert]", Window("Alert")[0]);
            Assert.Contains(Window("Alert"), x => x.Contains("\"second\" yellow"));
            Assert.True(FlightDriver.Pause);

            // Switch to vessel makes Far active, unpauses the game and hides the notification GUI.
            Click("Alert", "Switch to vessel");
            Assert.Same(Find("Far"), FlightGlobals.ActiveVessel);
            Assert.False(FlightDriver.Pause);
            Assert.False(notification.RenderEnabled);
        }

        [Fact]
        public void SpaceCentreFitsTheEvaPrefabOnce()
        {
            Start(GameScenes.SPACECENTER);
            // Start already entered the space centre; entering again must not fit the EVA module
            // or the Oxygen and CO2 resources a second time.
            Host.EnterScene(GameScenes.SPACECENTER);

            var prefab = PartLoader.getPartInfoByName("kerbalEVA").partPrefab;
            Assert.Single(prefab.GetComponents<LifeSupportEVAModule>());
            var resources = prefab.GetComponents<PartResource>();
            Assert.Single(resources, x => x.resourceName == "Oxygen");
            Assert.Single(resources, x => x.resourceName == "CO2");
            // The prefab's EVA Propellant capacity is 20.
            Assert.Equal(20, resources.Single(x => x.resourceName == "EVA Propellant").maxAmount);
        }

        /// <summary>
        /// Builds a one-pod ship with the given oxygen out of 300 and 10 MonoPropellant, enters
        /// flight and sends its crew member out on EVA, returning the EVA vessel.
        /// </summary>
        private static Vessel EvaScene(double oxygen)
        {
            Start(GameScenes.SPACECENTER, Vessel("Ship", 100000, "",
                Part("mk1pod", Crew("Jeb"), Res("Oxygen", oxygen, 300), Res("CO2", 0, 300), Res("MonoPropellant", 10, 10))));
            Host.EnterScene(GameScenes.FLIGHT);
            return Host.GoEva("Jeb");
        }

        [Fact]
        public void EvaTakesOxygenAndPropellantIntoTheSuitAndBoardingReturnsThem()
        {
            var eva = EvaScene(300);
            var ship = Find("Ship");
            // From a full ship the suit takes 137.5 and the ship keeps 300 − 137.5 = 162.5; all 10
            // MonoPropellant moves into the suit as EVA Propellant.
            Assert.Equal(137.5, Amount(eva, "Oxygen"));
            Assert.Equal(162.5, Amount(ship, "Oxygen"));
            Assert.Equal(10, Amount(eva, "EVA Propellant"));
            Assert.Equal(0, Amount(ship, "MonoPropellant"));

            Host.RunFrames(1);
            // The status window is drawn exactly once and shows the suit's 137.5 oxygen to four
            // decimals.
            Assert.Single(Screen.LastFrame, x => x == "[ECLSS Status]");
            Assert.Contains(Window("ECLSS Status"), x => x.StartsWith("      2 TextBox \"137.5000\""));
            // The EVA part's event hides the status window from the next frame.
            Assert.True(Host.InvokeEvent(eva.rootPart, "Toggle ECLSS GUI"));
            Host.RunFrames(1);
            Assert.Empty(Window("ECLSS Status"));

            // Boarding returns the suit's oxygen less two frames of breathing, from the two
            // RunFrames(1) calls, together with the CO2 made and the propellant as MonoPropellant.
            Assert.True(Host.Board("Jeb", "Ship"));
            Assert.Null(Find("Jeb"));
            Assert.Equal(300 - 2 * Host.FrameSeconds * Breath, Amount(ship, "Oxygen"), 9);
            Assert.Equal(2 * Host.FrameSeconds * Breath * Co2Ratio, Amount(ship, "CO2"), 9);
            Assert.Equal(10, Amount(ship, "MonoPropellant"));
            Host.RunFrames(1);
            // The status window hidden through the EVA part is drawn again once the crew is back
            // aboard.
            Assert.NotEmpty(Window("ECLSS Status"));
            NoExceptions();
        }

        [Fact]
        public void EvaTakesHalfTheShipsOxygenWhenItHoldsLessThanASuit()
        {
            // With 100 aboard, less than the 137.5 a suit takes, the oxygen is split evenly: 50
            // each.
            var eva = EvaScene(100);
            Assert.Equal(50, Amount(eva, "Oxygen"));
            Assert.Equal(50, Amount(Find("Ship"), "Oxygen"));
        }

        [Fact]
        public void RegeneratorTogglesAndConvertsOnALoadedVessel()
        {
            // Lab has no crew, so only the regenerator changes its resources, and it starts
            // switched off.
            Start(GameScenes.FLIGHT, Vessel("Lab", 100000, "",
                Part("mk1pod", Res("ElectricCharge", 50, 50), Res("CO2", 10, 100), Res("Oxygen", 0, 100)),
                Part("ECLSSRegenerator", Module("LifeSupportRegeneratorModule", "generatorIsActive = False"))));
            var regenerator = Find("Lab").FindPartModulesImplementing<LifeSupportRegeneratorModule>().Single();
            Assert.Equal(new[] { "CO2", "ElectricCharge" }, regenerator.Inputs.Select(x => x.name));
            Assert.Equal("Oxygen", regenerator.Outputs.Single().name);
            Assert.Equal("Inactive", regenerator.GeneratorStateString);

            Assert.True(Host.InvokeEvent(regenerator.part, "Toggle Regenerator"));
            Assert.Equal("Active", regenerator.GeneratorStateString);
            // Ten frames each turn 0.004 CO2 into 0.004 oxygen for 0.1 ElectricCharge: CO2 10 →
            // 9.96, oxygen 0 → 0.04, charge 50 → 49.
            Host.RunFrames(10, 1);
            Assert.Equal(0.04, Amount(Find("Lab"), "Oxygen"), 6);
            Assert.Equal(9.96, Amount(Find("Lab"), "CO2"), 6);
            Assert.Equal(49, Amount(Find("Lab"), "ElectricCharge"), 6);

            // The action flips the running regenerator back off.
            regenerator.ActivateAction(new KSPActionParam());
            Assert.False(regenerator.generatorIsActive);
            Assert.Equal("Inactive", regenerator.GeneratorStateString);
            NoExceptions();
        }

        [Fact]
        public void ConfigurationIsReadAtStartUp()
        {
            // Reads the controller's static configuration without starting a game; Consumptions is
            // non-public, so reflection reads it and each property of its single entry.
            Assert.Equal(0.85, LifeSupportController.Co2Production);
            Assert.Equal(Breath, LifeSupportController.Consumption);
            Assert.Equal(137.5, LifeSupportController.CandleO2Amount);
            Assert.Equal(1, LifeSupportController.FoodConsumptionPerMeal);
            Assert.Equal(3, LifeSupportController.NoWaterTimeoutDays);
            var consumptions = (IEnumerable<object>)typeof(LifeSupportController).GetProperty("Consumptions", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null);
            var food = consumptions.Single();
            System.Func<string, object> read = name => food.GetType().GetProperty(name).GetValue(food);
            Assert.Equal("Food", read("Resource"));
            // The Food entry's interval is 10800 seconds and its WasteAmount 0.3 of Waste.
            Assert.Equal(10800.0, read("Interval"));
            Assert.Equal("Waste", read("WasteResource"));
            Assert.Equal(0.3, (double)read("WasteAmount"), 9);
        }

        [Fact]
        public void ScenarioModuleLoadsAndSavesItsCrewRecords()
        {
            // The scenario text holds one crew record with meal and drink times.
            StartWithScenarios(GameScenes.SPACECENTER,
                "SCENARIO {\nname = LifeSupportScenarioModule\nscene = SPACECENTER, FLIGHT\nCrewMemberData {\ncrewMemberName = Jeb\nlastMealUT = 12\nlastDrinkUT = 34\n}\n}");
            var module = LifeSupportScenarioModule.GetModule();
            Assert.Equal(12, module.GetData("Jeb").LastMealUT);
            // GetData for a name with no record creates one, which the save then writes after the
            // loaded record.
            module.GetData("Val").LastDrinkUT = 56;

            var saved = Host.SaveGame().GetNodes("SCENARIO").Single(x => x.GetValue("name") == "LifeSupportScenarioModule");
            var records = saved.GetNodes("CrewMemberData");
            Assert.Equal(new[] { "Jeb", "Val" }, records.Select(x => x.GetValue("crewMemberName")));
            // Saved values come back as strings, in the order the records were created.
            Assert.Equal("34", records[0].GetValue("lastDrinkUT"));
            Assert.Equal("56", records[1].GetValue("lastDrinkUT"));
        }

        [Fact]
        public void GetModuleAddsTheScenarioBesideOnesNotLoadedInThisScene()
        {
            // The save holds only a CrewDataScenarioModule scenario limited to flight; in the
            // space centre the life-support scenario must still be provided by GetModule.
            StartWithScenarios(GameScenes.SPACECENTER, "SCENARIO {\nname = CrewDataScenarioModule\nscene = FLIGHT\n}");
            Assert.NotNull(LifeSupportScenarioModule.GetModule());
        }
    }
}
