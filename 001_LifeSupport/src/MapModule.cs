/*
 * Two add-ons that the game starts in given scenes. SpaceCenterModule, at the space centre,
 * changes the kerbalEVA part prefab once per process: it adds LifeSupportEVAModule, sets the EVA
 * Propellant capacity, and attaches a full Oxygen resource and an empty CO2 resource, both sized
 * to LifeSupportController.EVAOxygenAmount. TrackingStationModule builds a MapViewGUIController
 * without the navigation pane and passes Unity's Update, FixedUpdate and OnDestroy calls on to it.
 */
using System.Linq;
using LifeSupport.UI;
using RealTimeModules;
using UnityEngine;
using UnityGUIFramework;

namespace LifeSupport
{
    [KSPAddon(KSPAddon.Startup.SpaceCentre, false)]
    public class SpaceCenterModule : MonoBehaviour
    {
        /// <summary>
        /// Static, so it outlives the scene; without it each return to the space centre would add
        /// another module and another pair of resources to the prefab.
        /// </summary>
        private static bool OneTimeInitDone;

        public void Start()
        {
            DebugHelper.Debug("SpaceCenterModule::Start");

            if (!OneTimeInitDone)
            {
                // Init kerbalEVA
                var proto = PartLoader.getPartInfoByName("kerbalEVA");
                proto.partPrefab.gameObject.AddComponent<LifeSupportEVAModule>();

               double capacity = LifeSupportController.EVAOxygenAmount;

               var resCollection = proto.partPrefab.gameObject.GetComponents<PartResource>();

               var evaPropellant = resCollection.FirstOrDefault(x => x.resourceName == "EVA Propellant");

               if (evaPropellant != null)
                   evaPropellant.maxAmount = LifeSupportController.EVAPropellantAmount;

                ConfigNode oxyNode = CreateResourceConfigNode("Oxygen", capacity, capacity);
                PartResource oxygen = proto.partPrefab.gameObject.AddComponent<PartResource>();
                oxygen.SetInfo(LifeSupportVesselHandler.OxygenResourceDefinition);
                oxygen.Load(oxyNode);

                // CO2 starts at 0 but uses the oxygen capacity as its maximum.
                ConfigNode co2Node = CreateResourceConfigNode("CO2", 0, capacity);
                PartResource co2 = proto.partPrefab.gameObject.AddComponent<PartResource>();
                co2.SetInfo(LifeSupportVesselHandler.Co2ResourceDefinition);
                co2.Load(co2Node);

                OneTimeInitDone = true;
            }
        }

        /// <summary>
        /// Builds a RESOURCE node with name, amount, maxAmount and flow settings, which the
        /// PartResource.Load calls above read.
        /// </summary>
        internal static ConfigNode CreateResourceConfigNode(string resourceName, double amount, double capacity)
        {
            ConfigNode resourceNode = new ConfigNode("RESOURCE");
            resourceNode.AddValue("name", resourceName);
            resourceNode.SetValue("amount", amount.ToString());
            resourceNode.SetValue("maxAmount", capacity.ToString());
            resourceNode.SetValue("flowState", "True");
            resourceNode.SetValue("flowMode", "Both");
            return resourceNode;
        }
        

        public void FixedUpdate()
        {
            
        }

        public void OnDestroy()
        {
            DebugHelper.Debug("SpaceCenterModule::OnDestroy");
        }
    }

    [KSPAddon(KSPAddon.Startup.TrackingStation, false)]
    public class TrackingStationModule : MonoBehaviour
    {
        private MapViewGUIController _mapViewGUIWindow;

        public void Start()
        {
            DebugHelper.Debug("TrackingStationModule::Start");

            InitGUI();
        }

        private void InitGUI()
        {
            _mapViewGUIWindow = new MapViewGUIController(false);
        }

        public void Update()
        {
            _mapViewGUIWindow.Update();
        }

        public void FixedUpdate()
        {
            _mapViewGUIWindow.FixedUpdate();
        }

        public void OnDestroy()
        {
            DebugHelper.Debug("TrackingStationModule::OnDestroy");

            // Detaches the controller from the planetarium target event.
            _mapViewGUIWindow.OnDestroy();
        }
    }
}
