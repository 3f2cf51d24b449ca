/*
 * Tests the real-time framework the plug-in builds on: vessel handlers that run each frame by
 * priority, resource calls that act alike on loaded vessels and packed snapshots, per-crew data
 * kept in a scenario, and small helpers. Two probe handlers record their calls into static
 * collections under a lock, since unloaded vessels are handled off the test thread; a test
 * switches them on with Enabled and off in finally. Tanks and MonoAmounts let each theory run
 * against either a loaded vessel in flight or a packed one at the space centre.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RealTimeModules;
using StandIn;
using Xunit;
using static LifeSupport.Tests.TestGame;

namespace LifeSupport.Tests
{
    /// <summary>
    /// Per-vessel extension type for the probes; the flight test checks that one instance lasts
    /// across frames and that vessels get different ones.
    /// </summary>
    public class ProbeExtension
    {
    }

    /// <summary>Records what the framework hands it while a test enables it.</summary>
    public abstract class ProbeHandler : VesselHandlerBase<ProbeExtension>
    {
        /// <summary>
        /// Volatile because handlers read it on worker threads; while false, the probes record
        /// nothing.
        /// </summary>
        public static volatile bool Enabled;
        /// <summary>
        /// Calls, Extensions and Threads are all guarded by locking Calls, since different vessels
        /// are handled on different threads.
        /// </summary>
        public static readonly List<string> Calls = new List<string>();
        public static readonly Dictionary<string, ProbeExtension> Extensions = new Dictionary<string, ProbeExtension>();
        public static readonly Dictionary<string, int> Threads = new Dictionary<string, int>();
        /// <summary>
        /// Set by LowProbe on Doomed just before it queues the crew's death; it holds true only if
        /// that death waits until after the handlers.
        /// </summary>
        public static bool DoomedCrewAliveInHandler;

        protected override void OnProcessVessel(Vessel vessel, double timeDelta, ProbeExtension extension)
        {
            if (!Enabled) return;
            lock (Calls)
            {
                // Entries read as handler type name, colon, vessel name, which the flight test
                // splits apart.
                Calls.Add(GetType().Name + ":" + vessel.vesselName);
                Extensions[vessel.vesselName] = extension;
                Threads[vessel.vesselName] = Thread.CurrentThread.ManagedThreadId;
            }
            // Only LowProbe, which runs after HighProbe for the vessel, queues the death, so both
            // probes see the crew alive on that frame.
            if (vessel.vesselName == "Doomed" && this is LowProbe)
            {
                DoomedCrewAliveInHandler = vessel.protoVessel.GetVesselCrew().All(c => c.rosterStatus != ProtoCrewMember.RosterStatus.Dead);
                RealTimeVesselHandlersFramework.QueueCrewDeath(vessel);
            }
        }
    }

    /// <summary>
    /// Both handlers share one extension type; their priority alone makes HighProbe run before
    /// LowProbe for each vessel.
    /// </summary>
    [RealTimeVesselHandler(ExtensionType = typeof(ProbeExtension), Priority = VesselHandlerPriority.Low)]
    public class LowProbe : ProbeHandler
    {
    }

    [RealTimeVesselHandler(ExtensionType = typeof(ProbeExtension), Priority = VesselHandlerPriority.High)]
    public class HighProbe : ProbeHandler
    {
    }

    public class RealTimeModulesTests
    {
        private static readonly string Air = Res("Oxygen", 100, 100);

        [Fact]
        public void FlightModuleRunsHandlersForLoadedAndUnloadedVesselsByPriorityThenAppliesCrewDeath()
        {
            Start(GameScenes.FLIGHT,
                Vessel("Near", 100000, "", Part("mk1pod", Crew("Jeb"), Air)),
                Vessel("Far", 500000, "", Part("mk1pod", Crew("Val"), Air)),
                Vessel("Doomed", 900000, "", Part("mk1pod", Crew("Bob"), Air)));
            // Clears calls left from earlier runs before enabling, since the collections are
            // static.
            lock (ProbeHandler.Calls) ProbeHandler.Calls.Clear();
            ProbeHandler.Enabled = true;
            try
            {
                Host.RunFrames(1);
                // Far's extension from the first frame is kept to compare with the one it gets on
                // the second.
                var extension = ProbeHandler.Extensions["Far"];
                Host.RunFrames(1);

                foreach (var name in new[] { "Near", "Far", "Doomed" })
                {
                    var calls = ProbeHandler.Calls.Where(x => x.EndsWith(":" + name)).ToList();
                    // Each vessel sees High then Low on both frames, Doomed included after its
                    // crew died.
                    Assert.Equal(new[] { "HighProbe", "LowProbe", "HighProbe", "LowProbe" }, calls.Select(x => x.Split(':')[0]));
                }
                Assert.Same(extension, ProbeHandler.Extensions["Far"]);
                Assert.NotSame(extension, ProbeHandler.Extensions["Near"]);
                // Near, the active vessel, runs on the test thread; Far runs on another thread.
                Assert.Equal(Environment.CurrentManagedThreadId, ProbeHandler.Threads["Near"]);
                Assert.NotEqual(Environment.CurrentManagedThreadId, ProbeHandler.Threads["Far"]);
                // The crew was alive inside the handler and dead once the frame ended; Far keeps
                // its crew.
                Assert.True(ProbeHandler.DoomedCrewAliveInHandler);
                Assert.Equal(0, Find("Doomed").GetCurrentCrewCount());
                Assert.Equal(ProtoCrewMember.RosterStatus.Dead, HighLogic.CurrentGame.CrewRoster["Bob"].rosterStatus);
                Assert.Equal(1, Find("Far").GetCurrentCrewCount());

                // Nothing runs while game time stands still.
                lock (ProbeHandler.Calls) ProbeHandler.Calls.Clear();
                FlightDriver.SetPause(true);
                Host.RunFrames(3);
                Assert.Empty(ProbeHandler.Calls);
            }
            finally
            {
                // Disabling in finally keeps the probes inert for the other tests even when an
                // assertion fails.
                ProbeHandler.Enabled = false;
            }
            NoExceptions();
        }

        [Fact]
        public void UnloadedPartModulesChargeDrawAndConvert()
        {
            // One extended panel part shared by Lit and Shaded, which differ only in where the
            // vessel points.
            var panel = Part("solarPanels5", Module("ModuleDeployableSolarPanel", "stateString = EXTENDED"));
            // At the space centre the vessels are packed, so the unloaded forms of these part
            // modules do the work.
            Start(GameScenes.SPACECENTER,
                Vessel("Lit", 100000, "", Part("mk1pod", Res("ElectricCharge", 0, 1000)), panel),
                Vessel("Folded", 100000, "", Part("mk1pod", Res("ElectricCharge", 0, 1000)),
                    Part("solarPanels5", Module("ModuleDeployableSolarPanel", "stateString = RETRACTED"))),
                Vessel("Shaded", 100000, "dir = 1, 0, 0", Part("mk1pod", Res("ElectricCharge", 0, 1000)), panel),
                Vessel("Pod", 100000, "", Part("mk1pod", Module("ModuleCommand"), Res("ElectricCharge", 50, 50))),
                Vessel("Rtg", 100000, "", Part("mk1pod", Res("ElectricCharge", 0, 1000)), Part("rtg", Module("ModuleGenerator", "generatorIsActive = True"))),
                Vessel("RtgOff", 100000, "", Part("mk1pod", Res("ElectricCharge", 0, 1000)), Part("rtg", Module("ModuleGenerator", "generatorIsActive = False"))),
                Vessel("Regen", 100000, "", Part("mk1pod", Res("ElectricCharge", 100, 100), Res("CO2", 10, 100), Res("Oxygen", 0, 100)),
                    Part("ECLSSRegenerator", Module("LifeSupportRegeneratorModule", "generatorIsActive = True"))));

            Host.RunFrames(10, 1);

            // Over ten frames an extended lit panel yields 3.5 (0.35 per frame), folded or shaded
            // panels nothing, the command module draws 0.2, an active RTG yields 7.5, and the
            // regenerator converts 0.04 CO2 to oxygen for 1 ElectricCharge.
            Assert.Equal(3.5, Amount(Find("Lit"), "ElectricCharge"), 3);
            Assert.Equal(0, Amount(Find("Folded"), "ElectricCharge"));
            Assert.Equal(0, Amount(Find("Shaded"), "ElectricCharge"));
            Assert.Equal(49.8, Amount(Find("Pod"), "ElectricCharge"), 6);
            Assert.Equal(7.5, Amount(Find("Rtg"), "ElectricCharge"), 6);
            Assert.Equal(0, Amount(Find("RtgOff"), "ElectricCharge"));
            Assert.Equal(0.04, Amount(Find("Regen"), "Oxygen"), 6);
            Assert.Equal(9.96, Amount(Find("Regen"), "CO2"), 6);
            Assert.Equal(99, Amount(Find("Regen"), "ElectricCharge"), 6);
            NoExceptions();
        }

        /// <summary>
        /// Loads a save whose only vessel is Tanks, in flight for loaded or at the space centre for
        /// packed, and confirms which it got.
        /// </summary>
        private static Vessel Tanks(bool loaded, params string[] parts)
        {
            Start(loaded ? GameScenes.FLIGHT : GameScenes.SPACECENTER, Vessel("Tanks", 100000, "", parts));
            var vessel = Find("Tanks");
            Assert.Equal(loaded, vessel.loaded);
            return vessel;
        }

        /// <summary>
        /// MonoPropellant per part in part order, read from live parts when loaded or parsed from
        /// the snapshot's saved amount strings when packed, so the same assertions fit both.
        /// </summary>
        private static double[] MonoAmounts(Vessel vessel)
        {
            if (vessel.loaded)
                return vessel.parts.SelectMany(p => p.Resources.list).Where(r => r.resourceName == "MonoPropellant").Select(r => r.amount).ToArray();
            return vessel.protoVessel.protoPartSnapshots.SelectMany(p => p.resources).Where(r => r.resourceName == "MonoPropellant")
                .Select(r => double.Parse(r.resourceValues.GetValue("amount"))).ToArray();
        }

        /// <summary>
        /// Definitions come from the resource library the loaded game data filled.
        /// </summary>
        private static PartResourceDefinition Mono { get { return PartResourceLibrary.Instance.GetDefinition("MonoPropellant"); } }
        private static PartResourceDefinition Charge { get { return PartResourceLibrary.Instance.GetDefinition("ElectricCharge"); } }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void VesselResourceCallsWorkOnLoadedAndPackedVessels(bool loaded)
        {
            // Pod and tank hold 10 + 30 = 40 of 10 + 50 = 60 MonoPropellant; the tank's
            // ElectricCharge has flow off, so the totals count only the pod's 5 of 20.
            var vessel = Tanks(loaded,
                Part("mk1pod", Crew("Jeb"), Crew("Bill"), Res("MonoPropellant", 10, 10), Res("ElectricCharge", 5, 20)),
                Part("monoTank", Res("MonoPropellant", 30, 50), Res("ElectricCharge", 100, 100, false)));

            double amount, capacity;
            vessel.GetVesselResource(Mono, out amount, out capacity);
            Assert.Equal(new[] { 40.0, 60.0 }, new[] { amount, capacity });
            var all = vessel.GetVesselResources();
            Assert.Equal(5, all["ElectricCharge"].Amount);
            Assert.Equal(20, all["ElectricCharge"].Capacity);
            Assert.Equal(2, vessel.GetCurrentCrewCount());

            // Drawing 5 succeeds and leaves 35; asking for 100 then fails but still empties every
            // tank to 0.
            Assert.True(vessel.DrawResource(Mono, 5));
            Assert.Equal(35, MonoAmounts(vessel).Sum(), 9);
            Assert.False(vessel.DrawResource(Mono, 100));
            Assert.Equal(0, MonoAmounts(vessel).Sum(), 9);

            // 10 ElectricCharge for 4 MonoPropellant with partial allowed: only 5 charge is left,
            // so half runs, 2 MonoPropellant arrive and 0.5 is returned.
            var fraction = vessel.ExecuteResourceTransaction(
                new List<KeyValuePair<PartResourceDefinition, double>> { new KeyValuePair<PartResourceDefinition, double>(Charge, 10) },
                new List<KeyValuePair<PartResourceDefinition, double>> { new KeyValuePair<PartResourceDefinition, double>(Mono, 4) }, true, false);
            Assert.Equal(0.5, fraction, 9);
            Assert.Equal(2, MonoAmounts(vessel).Sum(), 9);

            // KillCrew marks the roster dead and, on a packed vessel, also empties the snapshot's
            // crew indices.
            vessel.KillCrew();
            Assert.Equal(0, vessel.GetCurrentCrewCount());
            Assert.Equal(ProtoCrewMember.RosterStatus.Dead, HighLogic.CurrentGame.CrewRoster["Bill"].rosterStatus);
            if (!loaded)
                Assert.Empty(vessel.protoVessel.protoPartSnapshots[0].protoCrewIndices);

            vessel.DestoryVessel();
            Assert.Null(Find("Tanks"));
            NoExceptions();
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DrawLevelsSymmetryGroupsAndNegativeAmountsFill(bool loaded)
        {
            // Each tank names the other two as its symmetry counterparts, forming one group of
            // three.
            var vessel = Tanks(loaded,
                Part("monoTank", "sym = 1", "sym = 2", Res("MonoPropellant", 10, 10)),
                Part("monoTank", "sym = 0", "sym = 2", Res("MonoPropellant", 6, 10)),
                Part("monoTank", "sym = 0", "sym = 1", Res("MonoPropellant", 6, 10)));

            // Drawing 6 of 22 leaves 16, levelled as 16/3 in every tank rather than taken from the
            // fullest first.
            Assert.True(vessel.DrawResource(Mono, 6));
            Assert.All(MonoAmounts(vessel), x => Assert.Equal(16.0 / 3, x, 9));

            // A negative amount fills instead: −3 gives 19/3 each; −20 wants more than the 11 of
            // room left, so it fails yet still fills each tank to 10.
            Assert.True(vessel.DrawResource(Mono, -3));
            Assert.All(MonoAmounts(vessel), x => Assert.Equal(19.0 / 3, x, 9));
            Assert.False(vessel.DrawResource(Mono, -20));
            Assert.All(MonoAmounts(vessel), x => Assert.Equal(10, x, 9));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TankPriorityDecidesWhichTanksAreDrawnFirst(bool loaded)
        {
            var vessel = Tanks(loaded,
                Part("monoTank", Module("TankPriorityModule", "Priority = 1"), Res("MonoPropellant", 10, 10)),
                Part("monoTank", Module("TankPriorityModule", "Priority = 2"), Res("MonoPropellant", 10, 10)),
                Part("mk1pod", Res("MonoPropellant", 10, 10)));

            // Tanks without a priority module go first, then the higher Priority values.
            Assert.True(vessel.DrawResource(Mono, 15));
            // Drawing 15: the pod without a module goes 10 → 0, the Priority 2 tank gives the
            // remaining 5, and the Priority 1 tank stays full.
            Assert.Equal(new[] { 10.0, 5.0, 0.0 }, MonoAmounts(vessel));
        }

        [Fact]
        public void PrioritySetInFlightStaysWhenTheVesselGoesOnRails()
        {
            var vessel = Tanks(true,
                Part("monoTank", Module("TankPriorityModule", "Priority = 1"), Res("MonoPropellant", 10, 10)),
                Part("monoTank", Module("TankPriorityModule", "Priority = 2"), Res("MonoPropellant", 10, 10)));
            // Raising the first tank to 3, above the other's 2, must carry into the snapshot when
            // the vessel unloads, so the draw of 5 comes from that tank only.
            vessel.parts[0].FindModulesImplementing<TankPriorityModule>().Single().Priority = 3;
            Host.Unload(vessel);

            Assert.True(vessel.DrawResource(Mono, 5));
            Assert.Equal(new[] { 5.0, 10.0 }, MonoAmounts(vessel));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TransactionIsLimitedByOutputRoomAndAllOrNothingWithoutPartial(bool loaded)
        {
            // The pod holds 8 of 10 MonoPropellant, leaving room for only 2 of the 4 output.
            var vessel = Tanks(loaded, Part("mk1pod", Res("MonoPropellant", 8, 10), Res("ElectricCharge", 20, 20)));
            var inputs = new List<KeyValuePair<PartResourceDefinition, double>> { new KeyValuePair<PartResourceDefinition, double>(Charge, 10) };
            var outputs = new List<KeyValuePair<PartResourceDefinition, double>> { new KeyValuePair<PartResourceDefinition, double>(Mono, 4) };

            // Without partial, output that cannot fit stops the whole transaction: 0 is returned
            // and no charge is spent.
            Assert.Equal(0, vessel.ExecuteResourceTransaction(inputs, outputs, false, false));
            Assert.Equal(20, Amount(vessel, "ElectricCharge"));

            // With partial it runs at half: 5 charge spent and MonoPropellant topped up to 10.
            Assert.Equal(0.5, vessel.ExecuteResourceTransaction(inputs, outputs, true, false), 9);
            Assert.Equal(15, Amount(vessel, "ElectricCharge"), 9);
            Assert.Equal(10, Amount(vessel, "MonoPropellant"), 9);
        }

        [Fact]
        public void CrewDataIsKeptInTheSaveWithTypedItemsAndUnrequestedKeys()
        {
            // The saved record keeps values as TypeName::Property = value: one key that no
            // requested item claims and one LifeSupportCrewInfo value.
            const string scenario = "SCENARIO {\nname = CrewDataScenarioModule\nscene = FLIGHT, SPACECENTER\nCrewInfo {\nCrewMemberData {\ncrewMemberName = Jeb\nOther.Item::Level = 7\n" +
                                    "LifeSupport.LifeSupportCrewInfo::Food = 12.5\n}\n}\n}";
            StartWithScenarios(GameScenes.SPACECENTER, scenario);
            var data = CrewDataScenarioModule.GetModule().GetData("Jeb");
            // GetData hands back the same record object for a name on each call.
            Assert.Same(data, CrewDataScenarioModule.GetModule().GetData("Jeb"));
            var info = data.GetDataItem<LifeSupportCrewInfo>();
            Assert.Equal(12.5, info.GetConsumptionUT("Food"));
            info.SetConsumptionUT("Oxygen", 99);
            // The second name has no saved record, so its CountItem starts at the default 3 its
            // constructor registered.
            var item = CrewDataScenarioModule.GetModule().GetData("Val").GetDataItem<CountItem>();
            Assert.Equal(3, item.Count);
            item.Count = 4;

            // Saving, reloading and entering flight rebuilds every record from the saved text.
            Host.LoadSave(Host.SaveGame());
            Host.EnterScene(GameScenes.FLIGHT);

            var reloaded = CrewDataScenarioModule.GetModule().GetData("Jeb");
            // The unclaimed key survives verbatim as the string 7.
            Assert.Equal("7", reloaded.Values["Other.Item::Level"]);
            Assert.Equal(99, reloaded.GetDataItem<LifeSupportCrewInfo>().GetConsumptionUT("Oxygen"));
            Assert.Equal(4, CrewDataScenarioModule.GetModule().GetData("Val").GetDataItem<CountItem>().Count);
            NoExceptions();
        }

        [Fact]
        public void GetModuleAddsTheScenarioWhenTheSaveHasNone()
        {
            // This save has no scenarios at all, so GetModule must create one and add it to the
            // current game.
            Start(GameScenes.TRACKSTATION);
            Assert.NotNull(CrewDataScenarioModule.GetModule());
            Assert.Contains(HighLogic.CurrentGame.scenarios, x => x.moduleName == "CrewDataScenarioModule");
        }

        public class CountItem : CrewMemberDataItemBase
        {
            /// <summary>
            /// Registers Count with a default of 3 through the expression that names the property.
            /// </summary>
            public CountItem() { RegisterProperty(() => Count, 3); }
            public int Count { get; set; }
        }

        [Fact]
        public void HelpersQueueProfileAndReadSettings()
        {
            var seen = new List<int>();
            // Each handled item records its thread id; seen is locked because items may be handled
            // on several threads at once.
            var queue = new ThreadedQueue<string>(x => { lock (seen) seen.Add(Thread.CurrentThread.ManagedThreadId); }, false, 2);
            for (var i = 0; i < 50; i++) queue.Enqueue("item");
            // After Syncronize all 50 items have been handled, none on the test thread.
            queue.Syncronize();
            Assert.Equal(50, seen.Count);
            Assert.DoesNotContain(Environment.CurrentManagedThreadId, seen);

            // Disposing the helper logs the block's name with a [Profiler] prefix.
            using (new ProfilerHelper("profiled block")) { }
            lock (UnityEngine.Debug.Lines) Assert.Contains(UnityEngine.Debug.Lines, x => x.Contains("[Profiler] profiled block: "));

            // GetSetting parses a present value, falls back to the default for an empty or missing
            // one, and reads '.' as the decimal point even under a culture that uses a comma, as
            // the block below checks.
            var node = ConfigNode.Parse("N {\nrate = 1.5\nempty =\ncount = 4\n}").GetNode("N");
            Assert.Equal(1.5, node.GetSetting("rate", 0.0));
            Assert.Equal(2.0, node.GetSetting("empty", 2.0));
            Assert.Equal(4, node.GetSetting("count", 0));
            Assert.True(node.GetSetting("missing", true));
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            var comma = (System.Globalization.CultureInfo)System.Globalization.CultureInfo.InvariantCulture.Clone();
            comma.NumberFormat.NumberDecimalSeparator = ",";
            comma.NumberFormat.NumberGroupSeparator = ".";
            System.Globalization.CultureInfo.CurrentCulture = comma;
            try { Assert.Equal(1.5, node.GetSetting("rate", 0.0)); }
            finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
            // AddOrSetNodeValue replaces an existing value, leaving a single count of 5, and adds
            // a key that is absent.
            node.AddOrSetNodeValue("count", "5");
            node.AddOrSetNodeValue("added", "x");
            Assert.Equal(new[] { "5" }, node.GetValues("count"));
            Assert.Equal("x", node.GetValue("added"));
            // GetAssemblyTypes lists this test assembly's types, the probe handlers among them.
            Assert.Contains(typeof(LowProbe), typeof(LowProbe).Assembly.GetAssemblyTypes());
        }
    }
}
