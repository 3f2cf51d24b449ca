/*
 * Stores per-crew-member records for the saved game and hands out the single scenario instance
 * that holds them. GetModule finds the registered scenario or registers and loads a new one.
 * GetData returns a member's record and creates it on first request. OnSave writes one child node
 * per member. OnLoad clears the map and rebuilds it from those nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityGUIFramework;

namespace LifeSupport
{
    public class LifeSupportScenarioModule : ScenarioModule
    {
        public static LifeSupportScenarioModule GetModule()
        {
            DebugHelper.Debug("LifeSupportScenarioModule::GetModule");

            var currentGame = HighLogic.CurrentGame;
            // With no game loaded the method returns null, so callers must handle a missing
            // module.
            if (currentGame == null)
            {
                return null;
            }

            DebugHelper.Debug("Scenarios: {0}", string.Join(", ", currentGame.scenarios.Select(x => x.moduleName + (x.moduleRef != null ? " not null" : " null")).ToArray()));

            var module = currentGame.scenarios.FirstOrDefault(x => x.moduleName == typeof(LifeSupportScenarioModule).Name);

            DebugHelper.Debug("LifeSupportScenarioModule::GetModule module {0}", module != null && module.moduleRef != null ? module.moduleRef.GetType().Name : "<null>");

            if (module != null)
            {
                // When the scenario is already registered, its module reference is returned as is,
                // which may be null if that module has not been loaded yet.
                return (LifeSupportScenarioModule)module.moduleRef;
            }

            // Otherwise the scenario is registered for these five scenes and loaded immediately if
            // the current scene is among them. The instance is then looked up again among the
            // loaded references, and the method returns null if none is found.
            var protoModule = currentGame.AddProtoScenarioModule(typeof(LifeSupportScenarioModule), GameScenes.FLIGHT, GameScenes.SPACECENTER, GameScenes.TRACKSTATION, GameScenes.EDITOR, GameScenes.PSYSTEM);

            DebugHelper.Debug("LifeSupportScenarioModule::GetModule HighLogic.LoadedScene {0}", HighLogic.LoadedScene);

            if (protoModule.targetScenes.Contains(HighLogic.LoadedScene))
            {
                protoModule.Load(ScenarioRunner.fetch);
            }

            DebugHelper.Debug("Scenarios: {0}", string.Join(", ", currentGame.scenarios.Where(x => x.moduleRef != null).Select(x => x.moduleRef.GetType().Name).ToArray()));

            return currentGame.scenarios.Select(x => x.moduleRef).OfType<LifeSupportScenarioModule>().FirstOrDefault();
        }

        private readonly IDictionary<string, CrewMemberData> _crewMemberInfo = new Dictionary<string, CrewMemberData>();

        public CrewMemberData GetData(string crewMemberName)
        {
            try
            {
                // A missing name throws KeyNotFoundException, and the catch creates an empty
                // record for that name, stores it and returns it, so repeated calls share one
                // record.
                return _crewMemberInfo[crewMemberName];
            }
            catch (KeyNotFoundException)
            {
                var crewMemberData = new CrewMemberData(crewMemberName);
                _crewMemberInfo.Add(crewMemberName, crewMemberData);
                return crewMemberData;
            }
        }

        public override void OnSave(ConfigNode node)
        {
            DebugHelper.Debug("LifeSupportScenarioModule::OnSave");

            base.OnSave(node);
            foreach (var cm in _crewMemberInfo)
            {
                // Each member is written as a child node named after the CrewMemberData type,
                // which is the name OnLoad searches for.
                var crewNode = node.AddNode(typeof(CrewMemberData).Name);
                cm.Value.Save(crewNode);
            }
        }

        public override void OnLoad(ConfigNode node)
        {
            DebugHelper.Debug("LifeSupportScenarioModule::OnLoad");

            base.OnLoad(node);

            // The map is cleared first, so a reload replaces the records instead of merging with
            // them.
            _crewMemberInfo.Clear();

            var crewNodes = node.GetNodes(typeof(CrewMemberData).Name);

            foreach (var crewNode in crewNodes)
            {
                var crewMemberData = new CrewMemberData();
                crewMemberData.Load(crewNode);
                // Records are keyed by their stored Name; two nodes with the same name make Add
                // throw.
                _crewMemberInfo.Add(crewMemberData.Name, crewMemberData);
            }
        }
    }
}
