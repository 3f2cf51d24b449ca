// The example plays the game's part on the stand-in (stubs/): it loads GameData, the plug-ins and
// a save, then reads the player's actions from standard input, one a line. See README.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using RealTimeModules;
using StandIn;
using Toolbar;
using UnityEngine;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.WriteLine("usage: dotnet run --project example -- SAVEFILE < ACTIONS");
            return 2;
        }

        // Climbs from the build output folder to the folder that holds 001_LifeSupport. If there
        // is none, GetDirectoryName reaches null and Path.Combine throws.
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "001_LifeSupport"))) root = Path.GetDirectoryName(root);
        Debug.Echo = true;
        Host.PluginDataDirectory = Path.Combine(root, "example", "PluginData");
        // Must run before LoadSave, because each saved vessel looks up its body among the loaded
        // BODY nodes. A resource defined again in the later folder replaces the earlier definition
        // of the same name.
        Host.LoadGameData(Path.Combine(root, "001_LifeSupport", "GameData"), Path.Combine(root, "example", "GameData"));
        Host.LoadPlugins("RealTimeModules", "UnityGUIFramework", "LifeSupport");
        Host.LoadSave(args[0]);

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            // Blank lines and lines starting with # are skipped without an echo.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            var space = line.IndexOf(' ');
            var verb = space < 0 ? line : line.Substring(0, space);
            var rest = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
            // A line with no | gives one field, so actions that read fields[1] or fields[2] throw
            // IndexOutOfRangeException, which is reported below.
            var fields = rest.Split('|').Select(x => x.Trim()).ToArray();
            string problem;
            // Only format, argument and index errors become a "!" line; any other exception ends
            // the program.
            try { problem = Act(verb, rest, fields); }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is IndexOutOfRangeException) { problem = "cannot read that: " + ex.Message; }
            if (problem != null) Console.WriteLine("! " + problem);
        }

        // The plug-ins' worker threads live as long as the game does.
        Environment.Exit(0);
        return 0;
    }

    private static string Act(string verb, string rest, string[] fields)
    {
        switch (verb)
        {
            case "scene":
                Host.EnterScene((GameScenes)Enum.Parse(typeof(GameScenes), rest));
                return null;
            case "tick":
                var tick = rest.Split(' ');
                // Needs both numbers: frame count, then game seconds per frame, read with the
                // invariant culture. For example, "tick 50 0.2" runs 50 frames at 10x warp and,
                // unless paused, advances UT by 10 s.
                Host.RunFrames(int.Parse(tick[0]), double.Parse(tick[1], CultureInfo.InvariantCulture));
                Console.WriteLine("UT {0:f2}{1}", Planetarium.GetUniversalTime(), FlightDriver.Pause ? " (paused)" : string.Empty);
                return null;
            case "map":
                if (HighLogic.LoadedScene != GameScenes.FLIGHT) return "the map view is opened in flight";
                // Any text other than "on" closes the map.
                Host.SetMap(rest == "on");
                return null;
            case "target":
                return Host.Target(rest) ? null : "no map target " + rest;
            case "click":
                Screen.Click(fields[0], fields[1]);
                return Frame();
            case "set":
                Screen.Set(fields[0], int.Parse(fields[1]), fields[2]);
                return Frame();
            case "event":
                var vessel = Host.FindVessel(fields[0]);
                if (vessel == null || !vessel.loaded) return "no loaded vessel " + fields[0];
                // Only the first part with that name can be reached this way.
                var part = vessel.parts.FirstOrDefault(p => p.partInfo.name == fields[1]);
                if (part == null) return "no part " + fields[1];
                return Host.InvokeEvent(part, fields[2]) ? null : "no event " + fields[2];
            case "eva":
                return Host.GoEva(rest) != null ? null : "no " + rest + " on the active vessel";
            case "board":
                return Host.Board(fields[0], fields[1]) ? null : "cannot board " + fields[1];
            case "toolbar":
                return ToolbarManager.Instance.Click(rest) ? null : "no toolbar button " + rest + " here";
            case "attach":
                if (HighLogic.LoadedScene != GameScenes.EDITOR) return "parts are attached in the editor";
                return Host.Attach(rest) != null ? null : "no part " + rest;
            case "show":
                foreach (var drawn in Screen.LastFrame) Console.WriteLine(drawn);
                return null;
            case "status":
                Status();
                return null;
            case "save":
                // rest is the output path; an existing file is overwritten.
                File.WriteAllText(rest, Host.SaveGame().ToString());
                return null;
            default:
                return "unknown action " + verb;
        }
    }

    /// <summary>The player's input is taken in the next GUI frame.</summary>
    private static string Frame()
    {
        Host.RunFrames(1);
        return Screen.Unused.Count == 0 ? null : "nothing shown took " + string.Join(", ", Screen.Unused);
    }

    private static void Status()
    {
        Console.WriteLine("UT {0:f2}, scene {1}", Planetarium.GetUniversalTime(), HighLogic.LoadedScene);
        foreach (var vessel in FlightGlobals.Vessels)
        {
            // Loaded vessels hold their crew in live parts; unloaded ones only in their saved
            // snapshot.
            var crew = vessel.loaded ? vessel.parts.SelectMany(p => p.protoModuleCrew) : vessel.protoVessel.GetVesselCrew();
            Console.WriteLine("{0} ({1}, {2}{3}{4}) crew: {5}", vessel.vesselName, vessel.vesselType, vessel.situation, vessel.loaded ? ", loaded" : string.Empty,
                vessel == FlightGlobals.ActiveVessel ? ", active" : string.Empty, string.Join(", ", crew.Select(c => c.name)));
            foreach (var resource in vessel.GetVesselResources().Values)
                Console.WriteLine("    {0}: {1:f4} / {2:f4}", resource.ResourceInfo, resource.Amount, resource.Capacity);
        }
        var dead = HighLogic.CurrentGame.CrewRoster.Values.Where(c => c.rosterStatus == ProtoCrewMember.RosterStatus.Dead).Select(c => c.name).ToList();
        if (dead.Any()) Console.WriteLine("dead: " + string.Join(", ", dead));
    }
}
