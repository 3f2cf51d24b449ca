/*
 * Keeps one CrewMemberData record per crew member name for the current game and stores them in the
 * game's scenario config. GetModule finds the running instance, loading or registering the
 * scenario first when needed, and GetData then hands out records, creating empty ones on first
 * request. OnSave writes each record as a child of a CrewInfo node, and OnLoad discards the
 * in-memory records and rebuilds them from that node.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
// ReSharper disable InconsistentNaming
// ReSharper disable ConvertIfStatementToNullCoalescingAssignment

#endregion

namespace RealTimeModules
{
    public class CrewDataScenarioModule : ScenarioModule
    {
        private readonly IDictionary<string, CrewMemberData> _crewMemberInfo = new Dictionary<string, CrewMemberData>();

        public CrewDataScenarioModule()
        {
        }

        /// <summary>
        /// Returns null when there is no current game, or when the scenario had to be registered
        /// but the current scene is outside its target scenes, so nothing was loaded.
        /// </summary>
        public static CrewDataScenarioModule GetModule()
        {
            var game = HighLogic.CurrentGame;

            if (game == null)
                return null;

            var moduleProto = game.scenarios.FirstOrDefault(x => x.moduleName == typeof(CrewDataScenarioModule).Name);

            if (moduleProto != null)
            {
                if (moduleProto.moduleRef != null)
                    return (CrewDataScenarioModule)moduleProto.moduleRef;

                return (CrewDataScenarioModule)moduleProto.Load(ScenarioRunner.fetch);
            }

            var protoModule = game.AddProtoScenarioModule(typeof(CrewDataScenarioModule),
                GameScenes.FLIGHT,
                GameScenes.SPACECENTER,
                GameScenes.TRACKSTATION,
                GameScenes.EDITOR,
                GameScenes.SPH);
            DebugHelper.Debug("CrewDataScenarioModule::GetModule HighLogic.LoadedScene {0}",HighLogic.LoadedScene);
            if (protoModule.targetScenes.Contains(HighLogic.LoadedScene))
            {
                protoModule.Load(ScenarioRunner.fetch);
            }
            // Searches all live scenario instances, so the result is any running instance of this
            // type, or null.
            return game.scenarios.Where(x => x.moduleRef != null).Select(x => x.moduleRef).OfType<CrewDataScenarioModule>().FirstOrDefault();
        }

        public CrewMemberData GetData(string crewMemberName)
        {
            try
            {
                // A first request for a name falls into the catch, which stores and returns an
                // empty record; later requests get that same object.
                return _crewMemberInfo[crewMemberName];
            }
            catch (KeyNotFoundException)
            {
                var memberData = new CrewMemberData(crewMemberName);
                _crewMemberInfo.Add(crewMemberName, memberData);
                return memberData;
            }
        }

        #region Overrides of ScenarioModule

        public override void OnSave(ConfigNode node)
        {
            DebugHelper.Debug("CrewDataScenarioModule::Save {0}",HighLogic.LoadedScene);
            DebugHelper.Debug( "Crew Members Count: {0}",_crewMemberInfo.Count);
            // The child node name matches the one OnLoad reads back.
            var crewNode = node.AddNode("CrewInfo");
            foreach (var memberData in _crewMemberInfo.Values)
            {
                var memberNode = crewNode.AddNode(typeof(CrewMemberData).Name);
                memberData.Save(memberNode);
            }
        }

        public override void OnLoad(ConfigNode node)
        {
            DebugHelper.Debug("CrewDataScenarioModule::Load {0}", HighLogic.LoadedScene);

            base.OnLoad(node);

            // Cleared first, so a node without CrewInfo leaves the module empty.
            _crewMemberInfo.Clear();

            var crewNode = node.GetNode("CrewInfo");

            DebugHelper.Debug("CrewInfo root node {0}",crewNode != null);
            if (crewNode == null)
                return;

            var memberNodes = crewNode.GetNodes(typeof (CrewMemberData).Name);
            DebugHelper.Debug("CrewInfo children count {0}",memberNodes.Length);
            foreach (var memberNode in memberNodes)
            {
                var memberData = new CrewMemberData();
                memberData.Load(memberNode);
                // Two nodes with the same name make Add throw.
                _crewMemberInfo.Add(memberData.Name, memberData);
            }
        }

        #endregion
    }
}
