/*
 * Sets up the game host once per test run and gives the tests a small language for saves: Vessel,
 * Part, Res, Crew and Module format config-node text blocks, Save wraps them in a GAME node, and
 * Start loads it and enters a scene. After frames run, Find, Amount and Window read back vessels,
 * resource totals and the lines a window drew in the last frame; Click presses a button and steps
 * a frame, and NoExceptions checks the exceptions recorded since the last start.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using StandIn;
using Xunit;

// The game's state is static, as it is in the game.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LifeSupport.Tests
{
    /// <summary>Starts the stand-in game once (GameData, plug-ins) and builds saves from short text.</summary>
    internal static class TestGame
    {
        /// <summary>
        /// Directory holding KSPLifeSupport.sln, found by walking up from the build output.
        /// </summary>
        public static readonly string Root;

        /// <summary>
        /// Runs before the first use of any member: gives plug-in data a fresh temp folder, loads
        /// the plug-in's and the example's GameData folders, then loads the three plug-in
        /// assemblies in that order.
        /// </summary>
        static TestGame()
        {
            Root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(Root, "KSPLifeSupport.sln"))) Root = Path.GetDirectoryName(Root);
            Host.PluginDataDirectory = NewDataDirectory();
            Host.LoadGameData(Path.Combine(Root, "001_LifeSupport", "GameData"), Path.Combine(Root, "example", "GameData"));
            Host.LoadPlugins("RealTimeModules", "UnityGUIFramework", "LifeSupport");
        }

        public static string NewDataDirectory()
        {
            // A GUID makes each folder name new, so runs never reuse plug-in data files.
            return Path.Combine(Path.GetTempPath(), "ls-tests-" + Guid.NewGuid().ToString("N"));
        }

        /// <summary>Loads a save of the given vessels (the first one active) and enters the scene.</summary>
        public static void Start(GameScenes scene, params string[] vessels)
        {
            StartWithScenarios(scene, string.Empty, vessels);
        }

        public static void StartWithScenarios(GameScenes scene, string scenarios, params string[] vessels)
        {
            // Clearing first limits NoExceptions to what this test's load and frames raise.
            Host.Exceptions.Clear();
            Host.LoadSave(Save(scenarios, vessels));
            Host.EnterScene(scene);
        }

        public static ConfigNode Save(string scenarios, params string[] vessels)
        {
            // Every save starts at UT 1000 and makes the first vessel active through activeVessel
            // = 0.
            var text = "GAME {\nUT = 1000\n" + scenarios + "\nFLIGHTSTATE {\nactiveVessel = 0\n" + string.Join("\n", vessels) + "\n}\n}";
            return ConfigNode.Parse(text).GetNode("GAME");
        }

        /// <summary>A vessel near Kerbin, lit by the Sun unless dir points away from it.</summary>
        public static string Vessel(string name, double alt, string extra, params string[] parts)
        {
            // Invariant culture writes alt with a '.' decimal point whatever the machine's
            // culture.
            return string.Format(CultureInfo.InvariantCulture, "VESSEL {{\nname = {0}\nbody = Kerbin\nalt = {1}\n{2}\n{3}\n}}", name, alt, extra, string.Join("\n", parts));
        }

        public static string Part(string name, params string[] children)
        {
            return "PART {\nname = " + name + "\n" + string.Join("\n", children) + "\n}";
        }

        public static string Crew(string name) { return "crew = " + name; }

        public static string Res(string name, double amount, double max, bool flow = true)
        {
            // flowState gets the bool as True or False; false keeps a resource out of vessel
            // totals, as one resource test relies on.
            return string.Format(CultureInfo.InvariantCulture, "RESOURCE {{\nname = {0}\namount = {1}\nmaxAmount = {2}\nflowState = {3}\n}}", name, amount, max, flow);
        }

        public static string Module(string name, params string[] values)
        {
            return "MODULE {\nname = " + name + "\n" + string.Join("\n", values) + "\n}";
        }

        public static Vessel Find(string name) { return Host.FindVessel(name); }

        public static double Amount(Vessel vessel, string resource)
        {
            double amount, capacity;
            RealTimeModules.VesselHelpers.GetVesselResource(vessel, PartResourceLibrary.Instance.GetDefinition(resource), out amount, out capacity);
            return amount;
        }

        /// <summary>The window's lines in the last frame, from its title to the next window.</summary>
        public static string[] Window(string title)
        {
            var lines = Screen.LastFrame;
            // The title is matched as a prefix, so a title carrying a queued count such as [Alert
            // (1 more notification)] still matches.
            var start = lines.FindIndex(x => x.StartsWith("[" + title));
            if (start < 0) return new string[0];
            // Keeps the title line and every following line up to the next one starting with '[',
            // which begins another window.
            return lines.Skip(start).TakeWhile((x, i) => i == 0 || !x.StartsWith("[")).ToArray();
        }

        public static void Click(string window, string button)
        {
            // The click takes effect during the following frame; Screen.Unused must then be empty,
            // so a click that nothing used fails here.
            Screen.Click(window, button);
            Host.RunFrames(1);
            Assert.Empty(Screen.Unused);
        }

        public static void NoExceptions()
        {
            Assert.Empty(Host.Exceptions);
        }
    }
}
