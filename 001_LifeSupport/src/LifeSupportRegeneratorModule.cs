/*
 * Runs a toggleable resource converter on a part, which turns configured input resources into
 * output resources every physics tick while it is switched on. OnLoad reads the INPUT_RESOURCE and
 * OUTPUT_RESOURCE entries into two lists. FixedUpdate scales each rate by the framework's time
 * delta and submits one transaction for the vessel. The on/off flag is persisted with the part and
 * mirrored into a status string shown in the part menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RealTimeModules;
using UnityEngine;
using UnityGUIFramework;

namespace LifeSupport
{
    public class LifeSupportRegeneratorModule : PartModule
    {
        [KSPField(isPersistant = true)]
        public bool generatorIsActive;

        [KSPField(guiActive = true, guiName = "O2 Regenerator state")]
        public string GeneratorStateString;

        public override void OnLoad(ConfigNode node)
        {
            DebugHelper.Debug("LifeSupportRegeneratorModule::OnLoad");

            base.OnLoad(node);

            if (part.partInfo != null)
            {
                // When the part has prototype info, the node passed in is replaced with this
                // module's MODULE node from the part's definition in the game database. The part
                // name is matched after turning underscores in the config name into dots. Single
                // throws if the part or module matches zero entries or more than one.
                node = GameDatabase.Instance.GetConfigs("PART").Single(c => part.partInfo.name == c.name.Replace('_', '.')).config.GetNodes("MODULE").Single(n => n.GetValue("name") == moduleName);
            }

            var inputNodes = node.GetNodes("INPUT_RESOURCE");

            foreach (var inputNode in inputNodes)
            {
                var res = new ModuleGenerator.GeneratorResource();
                res.Load(inputNode);
                DebugHelper.Debug("Input resource {0}: rate {1:f8}", res.name, res.rate);
                // Each INPUT_RESOURCE entry is added to the input list, and each OUTPUT_RESOURCE
                // entry below to the output list.
                _inputs.Add(res);
            }

            var outputNodes = node.GetNodes("OUTPUT_RESOURCE");

            foreach (var outputNode in outputNodes)
            {
                var res = new ModuleGenerator.GeneratorResource();
                res.Load(outputNode);
                DebugHelper.Debug("Output resource {0}: rate {1:f8}", res.name, res.rate);
                _outputs.Add(res);
            }

            UpdateGeneratorStatusString();
        }

        private void UpdateGeneratorStatusString()
        {
            GeneratorStateString = generatorIsActive ? "Active" : "Inactive";
        }

        [KSPEvent(guiActive = true, guiName = "Toggle Regenerator")]
        public void ToggleRegenerator()
        {
            // Flips the flag and refreshes the displayed state; ActivateAction uses the same path
            // from action groups.
            generatorIsActive = !generatorIsActive;
            UpdateGeneratorStatusString();
        }

        [KSPAction("Toggle Regenerator")]
        public void ActivateAction(KSPActionParam param)
        {
            ToggleRegenerator();
        }

        public void FixedUpdate()
        {
            if (!generatorIsActive)
            {
                return;
            }

            var timeDelta = RealTimeVesselHandlersFramework.TimeDelta;

            // A zero delta means no time passed this tick, so no transaction is submitted.
            if (timeDelta == 0)
            {
                return;
            }

            // Rates are per unit of time; for example, a rate of 0.001 with a delta of 50 yields
            // an amount of 0.05 for this tick.
            var input = _inputs.Select(x => InitResourcePacket(x.name, x.rate * timeDelta)).ToList();

            var output = _outputs.Select(x => InitResourcePacket(x.name, x.rate * timeDelta)).ToList();

            VesselHelpers.ExecuteResourceTransaction(vessel, input, output, true, false);
        }

        private static KeyValuePair<PartResourceDefinition, double> InitResourcePacket(string resourceName, double amount)
        {
            // The resource definition is looked up by name on every call.
            return new KeyValuePair<PartResourceDefinition, double>(PartResourceLibrary.Instance.GetDefinition(resourceName), amount);
        }

        private readonly IList<ModuleGenerator.GeneratorResource> _inputs = new List<ModuleGenerator.GeneratorResource>();
        private readonly IList<ModuleGenerator.GeneratorResource> _outputs = new List<ModuleGenerator.GeneratorResource>();

        public IList<ModuleGenerator.GeneratorResource> Inputs { get { return _inputs; } }
        public IList<ModuleGenerator.GeneratorResource> Outputs { get { return _outputs; } }
    }
}
