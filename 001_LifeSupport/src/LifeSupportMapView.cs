/*
 * Adds a map-view target for every vessel that lacks one, and moves life-support resources between
 * a vessel and a kerbal's EVA part when the kerbal leaves or boards. Start resolves the shared
 * resource definitions, builds the map-view GUI controller and subscribes to map-view and crew
 * events. OnDestroy unsubscribes from the same events. The per-frame Update and FixedUpdate calls
 * are forwarded to the GUI only while the map is shown. On EVA, the crew handler sizes and fills
 * the kerbal's oxygen and propellant from the source vessel. On boarding, it returns oxygen, CO2
 * and EVA propellant to the boarded vessel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RealTimeModules;
using UnityEngine;
using UnityGUIFramework;

namespace LifeSupport
{
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class LifeSupportMapView : MonoBehaviour
    {
        public double Consumption { get; set; }
        private MapViewGUIController _mapViewGUIWindow;

        public void Start()
        {
            DebugHelper.Debug("LifeSupportMapView::OnStart");

            // The event handlers below read the static resource definitions, so these must be
            // resolved before any crew event can arrive.
            LifeSupportVesselHandler.FindResourceDefitions();
            InitGUI();

            AttachEvents();
        }

        private void AttachEvents()
        {
            MapView.OnEnterMapView += OnEnterMapView;
            MapView.OnExitMapView += OnExitMapView;
            GameEvents.onCrewOnEva.Add(OnCrewOnEva);
            GameEvents.onCrewBoardVessel.Add(OnCrewBoardVessel);
        }

        private void DetachEvents()
        {
            // Removes the four handlers added in AttachEvents so the static map and game events
            // hold no delegates to this destroyed component.
            GameEvents.onCrewOnEva.Remove(OnCrewOnEva);
            GameEvents.onCrewBoardVessel.Remove(OnCrewBoardVessel);

            MapView.OnEnterMapView -= OnEnterMapView;
            MapView.OnExitMapView -= OnExitMapView;
        }

        private void OnExitMapView()
        {
            DebugHelper.Debug("LifeSupportMapView::OnExitMapView");
            _mapViewGUIWindow.Hide();
        }

        private void OnEnterMapView()
        {
            DebugHelper.Debug("LifeSupportMapView::OnEnterMapView");
            AddVesselTargets();

            // Re-fires the target-changed event with the camera's current target, so its
            // subscribers run again now that the new vessel targets exist.
            GameEvents.onPlanetariumTargetChanged.Fire(MapView.MapCamera.target);
        }

        private static void AddVesselTargets()
        {
            // Collects the vessels that already have a map target, so the loop below only adds
            // targets for vessels that lack one and never adds a duplicate.
            var mapObjectVessels = new HashSet<Vessel>();
            foreach (var currentVessel in MapView.MapCamera.targets.Where(x => x.type == MapObject.MapObjectType.VESSEL))
            {
                mapObjectVessels.Add(currentVessel.vessel);
            }

            foreach (var v in FlightGlobals.Vessels)
            {
                if (!mapObjectVessels.Contains(v))
                {
                    // Each missing vessel gets a new GameObject with a ScaledMovement that follows
                    // the vessel's transform and is parented to scaled space, and is then
                    // registered with the map camera.
                    var vesselSphere = new GameObject().AddComponent<ScaledMovement>();
                    vesselSphere.tgtRef = v.transform;
                    vesselSphere.name = v.vesselName;
                    vesselSphere.type = MapObject.MapObjectType.VESSEL;
                    vesselSphere.transform.parent = ScaledSpace.SceneTransform;
                    vesselSphere.vessel = v;
                    MapView.MapCamera.AddTarget(vesselSphere);
                }
            }
        }

        private void InitGUI()
        {
            this._mapViewGUIWindow = new MapViewGUIController(true);
        }

        private void OnCrewBoardVessel(GameEvents.FromToAction<Part, Part> data)
        {
            DebugHelper.Debug("LifeSupportModule::OnCrewBoardVessel");

            double o2Resources, o2Amount, co2Resources, co2Amount;
            LifeSupportVesselHelpers.GetVesselECLSSResources(data.from.vessel, out o2Resources, out o2Amount, out co2Resources, out co2Amount);

            // When the EVA vessel reports no oxygen, the method returns here, so CO2 and
            // propellant are not returned and the EVA GUI toggle below is skipped.
            if (o2Resources <= 0)
            {
                return;
            }

            DebugHelper.Debug("Dumping remains to the vessel O2: {0}, CO2: {1}", o2Resources, co2Resources);

            // Each pair draws an amount from the EVA vessel and the negated amount from the
            // boarded vessel, so the two calls mirror one quantity between them.
            VesselHelpers.DrawResource(data.from.vessel, LifeSupportVesselHandler.OxygenResourceDefinition, o2Resources);
            VesselHelpers.DrawResource(data.to.vessel, LifeSupportVesselHandler.OxygenResourceDefinition, -o2Resources);
            VesselHelpers.DrawResource(data.from.vessel, LifeSupportVesselHandler.Co2ResourceDefinition, co2Resources);
            VesselHelpers.DrawResource(data.to.vessel, LifeSupportVesselHandler.Co2ResourceDefinition, -co2Resources);

            var evaMod = data.from.FindModulesImplementing<KerbalEVA>().FirstOrDefault();

            if (evaMod != null)
            {
                // The kerbal's propellant is read from the part resource named "EVA Propellant"
                // and credited to the boarded vessel as monopropellant.
                var monoPropResource = evaMod.gameObject.GetComponents<PartResource>().FirstOrDefault(x => x.resourceName == "EVA Propellant");

                if (monoPropResource != null)
                {
                    VesselHelpers.DrawResource(data.to.vessel, LifeSupportVesselHandler.MonoPropellantDefinition, -monoPropResource.amount);
                }
                DebugHelper.Debug("RCS returned from EVA: {0:f8}", evaMod.Fuel);
            }
            else
            {
                DebugHelper.Error("evaMod is null!!");
            }

            // The LifeSupportEVAModule found on the boarded part, if any, gets its GUI toggled.
            var lsemod = data.to.FindModulesImplementing<LifeSupportEVAModule>().FirstOrDefault();
            if (lsemod != null)
            {
                lsemod.ToggleGUI();
            }
        }

        private void OnCrewOnEva(GameEvents.FromToAction<Part, Part> data)
        {
            DebugHelper.Debug("LifeSupportModule::OnCrewOnEva");
            double o2Resources, o2Amount;
            VesselHelpers.GetVesselResource(data.to.vessel, LifeSupportVesselHandler.OxygenResourceDefinition, out o2Resources, out o2Amount);

            // A positive first out value means the kerbal already carries oxygen, so nothing is
            // drawn from the vessel a second time.
            if (o2Resources > 0)
            {
                // resources has already been assigned, abort
                DebugHelper.Debug("Resources has already been assigned, aborting.");
                return;
            }

            var connectedResources = new List<PartResource>();
            data.to.GetConnectedResources(LifeSupportVesselHandler.OxygenResourceDefinition.id, connectedResources);
            // The capacity is set only when exactly one oxygen resource is connected; if that
            // resource already holds any oxygen, the whole handler returns, skipping CO2, the
            // oxygen transfer and the propellant.
            if (connectedResources.Count == 1)
            {
                if (connectedResources.First().amount > 0)
                {
                    //eva part already has the resource
                    return;
                }

                connectedResources.First().maxAmount = LifeSupportController.EVAOxygenAmount;
            }

            connectedResources.Clear();
            data.to.GetConnectedResources(LifeSupportVesselHandler.Co2ResourceDefinition.id, connectedResources);
            if (connectedResources.Count == 1)
            {
                if (connectedResources.First().amount > 0)
                {
                    //eva part already has the resource
                    return;
                }

                connectedResources.First().maxAmount = LifeSupportController.EVAOxygenAmount;
            }

            // The EVA part's oxygen is read again after its capacity may have changed above, so
            // toTransfer reflects the new values.
            VesselHelpers.GetVesselResource(data.to.vessel, LifeSupportVesselHandler.OxygenResourceDefinition, out o2Resources, out o2Amount);

            double toTransfer = o2Amount;
            double o2ResourcesVessel, o2AmountVessel;
            VesselHelpers.GetVesselResource(data.from.vessel, LifeSupportVesselHandler.OxygenResourceDefinition, out o2ResourcesVessel, out o2AmountVessel);
            // Example: if toTransfer is 10 but the vessel holds only 6, the kerbal receives 3 and
            // the vessel keeps 3.
            if (toTransfer > o2ResourcesVessel)
            {
                //Don't take everything - take half
                toTransfer = o2ResourcesVessel / 2;
            }

            DebugHelper.Debug("About to transfer {0} of oxygen", toTransfer);

            VesselHelpers.DrawResource(data.from.vessel, LifeSupportVesselHandler.OxygenResourceDefinition, toTransfer);
            VesselHelpers.DrawResource(data.to.vessel, LifeSupportVesselHandler.OxygenResourceDefinition, -toTransfer);

            double evaO2Resources, evaO2Amount, evaCo2Resources, evaCo2Amount;
            LifeSupportVesselHelpers.GetVesselECLSSResources(data.to.vessel, out evaO2Resources, out evaO2Amount, out evaCo2Resources, out evaCo2Amount);
            DebugHelper.Debug(
                "Vessel '{0}', O2 {1:f8}/{2:f8}, CO2 {3:f8}/{4:f8}", data.to.vessel.vesselName, evaO2Resources, evaO2Amount, evaCo2Resources, evaCo2Amount
            );

            // RCS propellant
            {
                double fuelResources, fuelAmount;
                VesselHelpers.GetVesselResource(data.from.vessel, LifeSupportVesselHandler.MonoPropellantDefinition, out fuelResources, out fuelAmount);
                // The propellant draw is capped at 100 or at what the vessel holds; with 40 on
                // board, 40 is drawn.
                double toTransferFuel = 100.0;
                if (toTransferFuel > fuelResources)
                {
                    toTransferFuel = fuelResources;
                }
                VesselHelpers.DrawResource(data.from.vessel, LifeSupportVesselHandler.MonoPropellantDefinition, toTransferFuel);

                var evaMod = data.to.FindModulesImplementing<KerbalEVA>().FirstOrDefault();
                if (evaMod != null)
                {
                    DebugHelper.Debug("RCS taken to EVA: {0:f8}", toTransferFuel);
                    var rcsGas = evaMod.gameObject.GetComponents<PartResource>().FirstOrDefault(x => x.resourceName == "EVA Propellant");

                    if (rcsGas != null)
                    {
                        // The drawn amount is written directly into the EVA part's propellant
                        // resource, replacing what it held.
                        rcsGas.amount = toTransferFuel;
                        // The EVA consumption rate is scaled by EVAPropellantAmount divided by 5;
                        // for example, a value of 10 doubles the rate.
                        evaMod.PropellantConsumption *= (float)LifeSupportController.EVAPropellantAmount / 5f;
                    }
                }
                else
                {
                    DebugHelper.Error("evaMod is null!!");
                }
            }
        }

        public void Update()
        {
            // The GUI controller is only driven while the map view is enabled.
            if (MapView.MapIsEnabled)
            {
                _mapViewGUIWindow.Update();
            }
        }

        public void FixedUpdate()
        {
            if (MapView.MapIsEnabled)
            {
                _mapViewGUIWindow.FixedUpdate();
            }
        }

        public void OnDestroy()
        {
            DebugHelper.Debug("LifeSupportMapView::OnDestroy");

            DebugHelper.Debug("LifeSupportMapView::OnDestroy1");
            // The GUI controller is torn down before the event handlers are detached.
            _mapViewGUIWindow.OnDestroy();
            DebugHelper.Debug("LifeSupportMapView::OnDestroy2");

            DetachEvents();
            DebugHelper.Debug("LifeSupportMapView::OnDestroy3");
        }
    }
}
