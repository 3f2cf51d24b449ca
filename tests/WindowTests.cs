/*
 * Drives the life-support windows, the editor helper, the resource tank part, and the IVA digits
 * and indicators against a simulated game host, then reads each drawn window back as text lines.
 * Each test starts a scene through the statically imported TestGame helpers and advances frames
 * with Host.RunFrames. It changes inputs with Screen.Set or Click and checks the labels, text
 * boxes, colour tags and style tags that Window returns. Most changes are followed by running
 * frames, because the windows show new values only on a later update.
 */
using System.IO;
using System.Linq;
using LifeSupport.IVA;
using LifeSupport.UI;
using StandIn;
using Toolbar;
using UnityEngine;
using UnityGUIFramework;
using Xunit;
using static LifeSupport.Tests.TestGame;

namespace LifeSupport.Tests
{
    public class WindowTests
    {
        /// <summary>
        /// Shared fixture: Ship has one crew member and full oxygen, Station has one crew member
        /// with 20 of 100 oxygen and some CO2, and Probe has no crew and only electric charge, so
        /// ordering, warnings and uncrewed handling can all be checked.
        /// </summary>
        private static readonly string[] Vessels =
        {
            Vessel("Ship", 100000, "", Part("mk1pod", Crew("Jeb"), Res("Oxygen", 100, 100))),
            Vessel("Station", 500000, "", Part("mk1pod", Crew("Bob"), Res("Oxygen", 20, 100), Res("CO2", 3, 100))),
            Vessel("Probe", 900000, "", Part("mk1pod", Res("ElectricCharge", 5, 10)))
        };

        /// <summary>
        /// One frame lets the flight state settle before the map opens. Target must report success,
        /// or later assertions would run against no selected vessel. A second frame lets the status
        /// window draw for Station.
        /// </summary>
        private static void MapScene()
        {
            Start(GameScenes.FLIGHT, Vessels);
            Host.RunFrames(1);
            Host.SetMap(true);
            Assert.True(Host.Target("Station"));
            Host.RunFrames(1);
        }

        /// <summary>
        /// Keeps only lines containing ` Label "` and takes the text between the first pair of
        /// quotes, so a line like `Label "Station" white` yields Station. An empty label yields an
        /// empty string.
        /// </summary>
        private static string[] Labels(string window)
        {
            return Window(window).Where(x => x.Contains(" Label \"")).Select(x => x.Split('"')[1]).ToArray();
        }

        [Fact]
        public void MapWindowShowsTheTargetAndStepsBetweenVessels()
        {
            MapScene();
            // All three fixture vessels must be map targets for the stepping below to reach Probe.
            Assert.Equal(3, MapView.MapCamera.targets.Count(t => t.type == MapObject.MapObjectType.VESSEL));
            var window = Window("ECLSS Status");
            // The title must appear exactly once in the last frame, so the window is not drawn
            // twice.
            Assert.Single(Screen.LastFrame, x => x == "[ECLSS Status]");
            Assert.Contains("Station", Labels("ECLSS Status"));
            Assert.Contains(window, x => x.Contains("TextBox \"1\""));
            Assert.Contains(window, x => x.Contains("TextBox \"0d 0h 52m") && x.Contains(" yellow"));

            // From Station, >> moves to Probe, the last vessel, so >> is then disabled and <<
            // returns to Station.
            Click("ECLSS Status", ">>");
            Assert.Equal("Probe", MapView.MapCamera.target.name);
            Host.RunFrames(1);
            Assert.Contains(Window("ECLSS Status"), x => x.Contains("Button \">>\" (disabled)"));
            Click("ECLSS Status", "<<");
            Assert.Equal("Station", MapView.MapCamera.target.name);
            NoExceptions();
        }

        [Fact]
        public void SummaryListsVesselsByTimeLeftWithUncrewedLast()
        {
            MapScene();
            Click("ECLSS Status", "Summary");
            Host.RunFrames(1);
            // Other labels are filtered out so only vessel order is compared: Station before Ship,
            // and the uncrewed Probe last.
            Assert.Equal(new[] { "Station", "Ship", "Probe" }, Labels("ECLSS Summary").Where(n => n == "Station" || n == "Ship" || n == "Probe"));

            // The control at index 1 is the toggle that hides uncrewed vessels. It takes two
            // frames to apply, and afterwards crewed Ship is still listed.
            Screen.Set("ECLSS Summary", 1, "True");
            Host.RunFrames(2);
            Assert.DoesNotContain("Probe", Labels("ECLSS Summary"));
            Assert.Contains("Ship", Labels("ECLSS Summary"));
        }

        [Fact]
        public void ResourcesListShowsAmountCapacityAndChange()
        {
            MapScene();
            Click("ECLSS Status", "Resources");
            // The first update compares with nothing; the second shows the change.
            Host.RunFrames(2);
            // The Oxygen label is followed by its amount, capacity and change cells. The amount
            // has dropped just below 20, the capacity is printed with eight decimals, and the
            // change carries a red tag.
            var window = Window("Resources List").ToList();
            var oxygen = window.FindIndex(x => x.Contains("Label \"Oxygen\""));
            Assert.StartsWith("19.99", window[oxygen + 1].Split('"')[1]);
            Assert.Contains("\"100.00000000\"", window[oxygen + 2]);
            Assert.Contains(" red", window[oxygen + 3]);
            Assert.Contains(window, x => x.Contains("Label \"CO2\""));

            // Closing removes the window entirely, so Window returns no lines.
            Click("Resources List", "Close");
            Host.RunFrames(1);
            Assert.Empty(Window("Resources List"));
        }

        [Fact]
        public void TrackingStationShowsTheStatusWithoutNavigation()
        {
            // In the tracking station the status window shows Station's oxygen as 20.0000 but has
            // no << or >> buttons.
            Start(GameScenes.TRACKSTATION, Vessels);
            Assert.True(Host.Target("Station"));
            Host.RunFrames(1);
            var window = Window("ECLSS Status");
            Assert.Contains(window, x => x.Contains("TextBox \"20.0000\""));
            Assert.DoesNotContain(window, x => x.Contains("\"<<\""));
            NoExceptions();
        }

        /// <summary>
        /// A new data directory keeps config saved by other tests from being read. Each attach must
        /// succeed before frames run.
        /// </summary>
        private static void EditorScene(params string[] parts)
        {
            Host.PluginDataDirectory = NewDataDirectory();
            Start(GameScenes.EDITOR);
            foreach (var part in parts) Assert.NotNull(Host.Attach(part));
            // The helper reads the crew count before it sets it, so its times follow a frame later.
            Host.RunFrames(2);
        }

        [Fact]
        public void EditorHelperTotalsCrewAndKeepsItsState()
        {
            // The crew box starts at 3. With 3 crew, 200 oxygen lasts 2h54m32s and 20 food lasts
            // 2d18h40m.
            EditorScene("mk1pod", "ECLSSResourceTank");
            var window = Window("ECLSS Helper");
            Assert.Contains(window, x => x.Contains("TextBox \"3\""));
            Assert.Contains("200/200, time: 0d 2h 54m 32s", Labels("ECLSS Helper"));
            Assert.Contains("20/20, time: 2d 18h 40m 0s", Labels("ECLSS Helper"));

            // The control at index 2 is the crew box. With 1 crew, the oxygen time triples: 10472
            // s × 3 = 31416 s = 8h43m36s. Reset restores 3.
            Screen.Set("ECLSS Helper", 2, "1");
            Host.RunFrames(2);
            Assert.Contains("200/200, time: 0d 8h 43m 36s", Labels("ECLSS Helper"));
            Click("ECLSS Helper", "Reset");
            Host.RunFrames(1);
            Assert.Contains(Window("ECLSS Helper"), x => x.Contains("TextBox \"3\""));

            // The toolbar button hides the helper. Leaving the scene writes config.cfg, which must
            // record the hidden state and the window position.
            Assert.True(ToolbarManager.Instance.Click("ECLSS.flightScreen"));
            Host.RunFrames(1);
            Assert.Empty(Window("ECLSS Helper"));
            Host.LeaveScene();
            var config = File.ReadAllText(Path.Combine(Host.PluginDataDirectory, "LifeSupport", "config.cfg"));
            Assert.Contains("IsGUIEnabledOnToolbar = False", config);
            Assert.Contains("windowLeft = 400", config);

            // On re-entering the editor the saved hidden state holds until the toolbar button is
            // clicked again.
            Host.EnterScene(GameScenes.EDITOR);
            Host.Attach("mk1pod");
            Host.RunFrames(1);
            Assert.Empty(Window("ECLSS Helper"));
            Assert.True(ToolbarManager.Instance.Click("ECLSS.flightScreen"));
            Host.RunFrames(1);
            Assert.NotEmpty(Window("ECLSS Helper"));
            NoExceptions();
        }

        [Fact]
        public void CrewCountThatIsNoNumberGivesNoTime()
        {
            EditorScene("mk1pod", "ECLSSResourceTank");
            // A crew count that does not parse gives no time, and the helper shows N/A instead.
            Screen.Set("ECLSS Helper", 2, "three");
            Host.RunFrames(2);
            Assert.Contains("200/200, time: N/A (No Crew Present)", Labels("ECLSS Helper"));
        }

        [Fact]
        public void DetailsTableShowsRatesStockAndTheShortestDuration()
        {
            // The table's first header cell is empty, followed by five columns.
            EditorScene("mk1pod", "ECLSSResourceTank", "ECLSSRegenerator");
            Click("ECLSS Helper", "Resource details");
            Host.RunFrames(1);
            var labels = Labels("Resource Details");
            Assert.Equal(new[] { "", "Oxygen", "CO2", "Food", "Waste", "Crew" }, labels.Take(6));
            foreach (var row in new[] { "Regenerator", "TOTAL", "Stockpile", "Storages", "Duration" }) Assert.Contains(row, labels);
            var window = Window("Resource Details").ToList();
            // The four cells after the Duration label are oxygen, CO2, food and waste. Only the
            // zero CO2 cell, the shortest, is bold-italic; all durations shown are red.
            var duration = window.FindIndex(x => x.Contains("Label \"Duration\""));
            var cells = window.Skip(duration + 1).Take(4).ToArray();
            Assert.Contains("\"0d 3h 40m 46s\" red", cells[0]);
            Assert.Contains("\"2d 18h 40m 0s\" red", cells[2]);
            Assert.Single(cells, x => x.Contains("BoldAndItalic"));
            Assert.Contains("\"0\" red BoldAndItalic", cells[1]);
        }

        [Fact]
        public void ResourceTankGetsOxygenAndFoodWhenAttached()
        {
            EditorScene();
            // Attaching the tank fills it with 200 oxygen and 20 food at full capacity.
            var tank = Host.Attach("ECLSSResourceTank");
            var resources = tank.Resources.list.ToDictionary(x => x.resourceName);
            Assert.Equal(new[] { 200.0, 200.0 }, new[] { resources["Oxygen"].amount, resources["Oxygen"].maxAmount });
            Assert.Equal(new[] { 20.0, 20.0 }, new[] { resources["Food"].amount, resources["Food"].maxAmount });

            // Detached and attached again, it keeps one tank of each.
            tank.OnEditorAttach();
            // A second OnEditorAttach must not add duplicate resources; the tank still holds
            // exactly two.
            Assert.Equal(2, tank.Resources.Count);
            NoExceptions();
        }

        [Fact]
        public void SettingsWindowShowsLevelsAndSavesThem()
        {
            // The settings window is built directly. Its Save event hands back the warning and
            // final levels, captured in saved.
            Start(GameScenes.FLIGHT, Vessels[0]);
            var settings = new LifeSupportSettingsGUI("ECLSS Settings", new GUIFramework());
            double[] saved = null;
            settings.Save += (warning, final) => saved = new[] { warning, final };
            settings.ShowForVessel(Find("Ship"), 25, 5);
            Host.RunFrames(1);
            Assert.Contains("25.0%", Labels("ECLSS Settings"));
            Assert.Contains("Currently it will be approximately 0d 1h 5m 27s before oxygen will be depleted.", Labels("ECLSS Settings"));

            // The control at index 2 is the warning level. Raising it from 25 to 30 scales the
            // estimate by 1.2: 3927 s becomes about 4712 s, or 1h18m32s. The labels are joined
            // because the time sits inside a longer sentence.
            Screen.Set("ECLSS Settings", 2, "30");
            Host.RunFrames(1);
            Assert.Contains("0d 1h 18m 32s", string.Join("|", Labels("ECLSS Settings")));
            // Save raises the event with the new warning level and the unchanged final level, and
            // the window is gone one frame later.
            Click("ECLSS Settings", "Save");
            Assert.Equal(new[] { 30.0, 5.0 }, saved);
            Host.RunFrames(1);
            Assert.Empty(Window("ECLSS Settings"));
        }

        /// <summary>
        /// Makes a named child of the prop with a Renderer, so the digit or indicator can find it
        /// by name under the prop.
        /// </summary>
        private static Renderer Segment(InternalProp prop, string name)
        {
            var segment = new GameObject(name);
            segment.transform.parent = prop.transform;
            return segment.AddComponent<Renderer>();
        }

        [Fact]
        public void IvaDigitsAndIndicatorsColourTheirRenderers()
        {
            Start(GameScenes.FLIGHT);
            var prop = new GameObject("prop").AddComponent<InternalProp>();
            // Segments are named d1a to d1g. Digit 1 lights a and b in the set colour and leaves
            // the rest black.
            var segments = "abcdefg".Select(c => Segment(prop, "d1" + c)).ToArray();
            var digit = new SevenSegmentDigit("d1", prop);
            digit.SetColor(Color.red);
            digit.SetNumber(1);
            Assert.Equal(new[] { Color.red, Color.red, Color.black, Color.black, Color.black, Color.black, Color.black }, segments.Select(s => s.material.GetColor("_RimColor")));
            digit.TurnOff();
            Assert.All(segments, s => Assert.Equal(Color.black, s.material.GetColor("_RimColor")));
            // SetColor recolours only the lit segments, so after TurnSegments only g turns green.
            digit.TurnSegments(new[] { false, false, false, false, false, false, true });
            digit.SetColor(Color.green);
            Assert.Equal(new[] { Color.black, Color.black, Color.black, Color.black, Color.black, Color.black, Color.green }, segments.Select(s => s.material.GetColor("_RimColor")));

            var list = new LifeSupportIndicatorsList();
            // The indicator is loaded from config with green as its on colour and yellow as its
            // warning colour.
            list.Load(ConfigNode.Parse("indicator {\nname = O2\ncolorOn = 0, 1, 0, 1\ncolorWarn = 1, 1, 0, 1\n}"));
            var indicator = list.Single();
            indicator.renderer = Segment(prop, "lamp");
            indicator.Parent = prop;
            // Blinking starts in the on colour and shows the warning colour 26 frames later. Off
            // turns it black.
            indicator.SetState(IndicatorState.OnWarningBlink);
            Assert.Equal(Color.green, indicator.renderer.material.GetColor("_RimColor"));
            Host.RunFrames(26);
            Assert.Equal(new Color(1, 1, 0), indicator.renderer.material.GetColor("_RimColor"));
            indicator.SetState(IndicatorState.Off);
            Host.RunFrames(26);
            Assert.Equal(Color.black, indicator.renderer.material.GetColor("_RimColor"));
        }

        [Fact]
        public void PostDisplayedWindowsDrawEachFrameUnlessHiddenOrEnded()
        {
            // Using Screen.Click directly leaves the click in Screen.Unused, and the status window
            // is still drawn.
            Start(GameScenes.FLIGHT, Vessels[0]);
            Host.RunFrames(1);
            Screen.Click("ECLSS Status", "Close");
            Host.RunFrames(1);
            Assert.NotEmpty(Screen.Unused);
            Assert.NotEmpty(Window("ECLSS Status"));

            // A post-displayed summary draws nothing until the map is enabled, then draws every
            // frame. Close clears RenderEnabled, and the window disappears on the next frame.
            var summary = new LifeSupportSummaryGUI("Summary", new GUIFramework());
            summary.StartPostDisplay();
            Host.RunFrames(1);
            Assert.Empty(Window("Summary"));
            MapView.MapIsEnabled = true;
            Host.RunFrames(1);
            Assert.NotEmpty(Window("Summary"));
            Host.RunFrames(1);
            Assert.NotEmpty(Window("Summary"));
            Click("Summary", "Close");
            Assert.False(summary.RenderEnabled);
            Host.RunFrames(1);
            Assert.Empty(Window("Summary"));
        }
    }
}
