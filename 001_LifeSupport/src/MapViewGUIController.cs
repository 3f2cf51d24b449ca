/*
 * Runs the map-view life support windows: it follows the map camera's target, shows a status
 * window for the targeted vessel, and opens summary and resource list windows on request. The
 * onPlanetariumTargetChanged handler sets the focused vessel and shows or hides the status window.
 * Update copies values from the vessel's VesselECLSSExtension into that window each frame and
 * colors the time by TimeStatus, while FixedUpdate refreshes the summary and resource list. Owners
 * must call OnDestroy to detach the event handler, as TrackingStationModule does.
 */
using System;
using System.Linq;
using LifeSupport.UI;
using RealTimeModules;
using UnityEngine;
using UnityGUIFramework;

namespace LifeSupport
{
    public class MapViewGUIController
    {
        private LifeSupportVesselGUI _mapViewWindow;
        private Vessel _focusedVessel;

        private readonly bool _displayNavPane;

        private LifeSupportSummaryGUI _summaryGUI;
        private ResourcesDisplayGUI _resourcesDisplayGUI;

        /// <summary>
        /// InitGUI must run before the position lines, which read the window's size; the window
        /// sits 40 pixels from the right and 80 from the bottom, e.g. a 1920-wide display and a
        /// 300-wide window give Left 1580.
        /// </summary>
        public MapViewGUIController(bool displayNavPane)
        {
            _displayNavPane = displayNavPane;

            InitGUI();

            GameEvents.onPlanetariumTargetChanged.Add(OnPlanetariumTargetChanged);

            _mapViewWindow.Left = Display.main.renderingWidth - _mapViewWindow.Width - 40;
            _mapViewWindow.Top = Display.main.renderingHeight - _mapViewWindow.Height - 80;
        }

        private void InitGUI()
        {
            _mapViewWindow = new LifeSupportVesselGUI("ECLSS Status", LifeSupportController.Framework);
            _mapViewWindow.SetButtonsState(false);

            _mapViewWindow.PreviousClicked += MapViewWindowOnPreviousClicked;
            _mapViewWindow.NextClicked += MapViewWindowOnNextClicked;
            _mapViewWindow.SummaryClicked += MapViewWindowSummaryClicked;
            _mapViewWindow.DisplayResourcesClicked += MapViewWindowOnDisplayResourcesClicked;

            _mapViewWindow.SetNavigationPaneVisible(_displayNavPane);
            _mapViewWindow.SetConsumeButtonStatus(false, true);
            _mapViewWindow.SetSummaryButtonStatus(true);
            _mapViewWindow.SetResourceSummaryStatus(true);

            _summaryGUI = new LifeSupportSummaryGUI("ECLSS Summary", LifeSupportController.Framework);

            _resourcesDisplayGUI = new ResourcesDisplayGUI("Resources List", LifeSupportController.Framework);
        }

        /// <summary>
        /// SetVessel runs before Display, so ResourcesDisplayGUI.Update has a vessel to read.
        /// </summary>
        private void MapViewWindowOnDisplayResourcesClicked()
        {
            if (_focusedVessel == null)
                return;

            _resourcesDisplayGUI.SetVessel(_focusedVessel);
            _resourcesDisplayGUI.Display();
        }

        private void MapViewWindowSummaryClicked()
        {
            if (!_summaryGUI.RenderEnabled)
            {
                _summaryGUI.StartPostDisplay();
            }
        }

        /// <summary>
        /// Moves the camera to the next vessel after the current target, skipping other map
        /// objects; if the current target is not in the list, IndexOf gives -1 and the scan starts
        /// at index 0.
        /// </summary>
        private void MapViewWindowOnNextClicked()
        {
            DebugHelper.Debug("MapViewGUIController::MapViewWindowOnNextClicked");

            var targets = MapView.MapCamera.targets;

            int currentTargetIndex = targets.IndexOf(MapView.MapCamera.target);

            for (int i = currentTargetIndex + 1; i < targets.Count; i++)
            {
                var target = targets[i];

                if (target.type != MapObject.MapObjectType.VESSEL)
                    continue;

                MapView.MapCamera.SetTarget(target);
                break;
            }
        }

        /// <summary>
        /// Mirror of the next handler; with an index of -1 or 0 the loop does not run and the
        /// target stays.
        /// </summary>
        private void MapViewWindowOnPreviousClicked()
        {
            DebugHelper.Debug("MapViewGUIController::MapViewWindowOnPreviousClicked");

            var targets = MapView.MapCamera.targets;

            int currentTargetIndex = targets.IndexOf(MapView.MapCamera.target);

            for (int i = currentTargetIndex - 1; i >= 0; i--)
            {
                var target = targets[i];

                if (target.type != MapObject.MapObjectType.VESSEL)
                    continue;

                MapView.MapCamera.SetTarget(target);
                break;
            }
        }

        /// <summary>
        /// Kills the crew of the focused vessel through VesselHelpers.KillCrew, logging whether it
        /// is packed first.
        /// </summary>
        private void MapViewWindowOnUpdateClicked()
        {
            DebugHelper.Debug("LifeSupportMapView::MapViewWindowOnUpdateClicked");

            Vessel vessel = GetCurrentVessel();
            DebugHelper.Debug("Packed {0}", vessel.packed);

            VesselHelpers.KillCrew(vessel);
        }

        private void OnPlanetariumTargetChanged(MapObject data)
        {
            // Events arriving outside map view are ignored, leaving the window and focus as they
            // were.
            if (!MapView.MapIsEnabled)
            {
                DebugHelper.Debug("mapView is not enabled.");
                return;
            }

            if (data == null)
                return;

            DebugHelper.Debug("MapViewGUIController::OnPlanetariumTargetChanged, name = {0}, type = {1}", data.name, data.type);

            if (data.type != MapObject.MapObjectType.VESSEL)
            {
                Hide();
                SetCurrentVessel(null);
            }
            else
            {
                DebugHelper.Debug("Crew Count: {0}", VesselHelpers.GetCurrentCrewCount(data.vessel));

                SetCurrentVessel(data.vessel);
                Show();

                if (_displayNavPane)
                {
                    var targets = MapView.MapCamera.targets;
                    bool enablePrev = false;
                    bool enableNext = false;

                    // Any vessel before the target enables Previous; on reaching the target, Next
                    // is enabled only if another vessel follows it. If the target is never found,
                    // Next stays disabled.
                    for (int i = 0; i < targets.Count; i++)
                    {
                        var target = targets[i];

                        if (target.type != MapObject.MapObjectType.VESSEL)
                            continue;

                        if (target != data)
                        {
                            enablePrev = true;
                            continue;
                        }

                        enableNext = targets.Skip(i + 1).Any(x => x.type == MapObject.MapObjectType.VESSEL);

                        break;
                    }

                    SetNavButtonStates(enablePrev, enableNext);
                }
            }
        }

        public void FixedUpdate()
        {
            // The summary table refreshes even when no vessel is focused.
            if (_summaryGUI.RenderEnabled)
            {
                _summaryGUI.UpdateTable();
            }

            if (_focusedVessel == null)
                return;

            if (_resourcesDisplayGUI.RenderEnabled)
            {
                _resourcesDisplayGUI.Update();
            }
        }

        public void Update()
        {
            if (_focusedVessel == null)
                return;

            // Reads the values kept in the extension rather than querying resources here.
            VesselECLSSExtension vesselInfo = _focusedVessel.GetVesselInfo();

            _mapViewWindow.UpdateData(vesselInfo.O2Amount, vesselInfo.Co2Amount, vesselInfo.CrewCount,
                                      vesselInfo.EstimatedTime, vesselInfo.EstimatedCurrentTime, vesselInfo.IsInAtmosphere);

            switch (vesselInfo.TimeStatus)
            {
                case TimeStatus.Normal:
                    _mapViewWindow.SetEstimatedTimeStyle(Color.green, FontStyle.Normal);
                    break;
                case TimeStatus.Warning:
                    _mapViewWindow.SetEstimatedTimeStyle(Color.yellow, FontStyle.Normal);
                    break;
                case TimeStatus.FinalWarning:
                    _mapViewWindow.SetEstimatedTimeStyle(Color.red, FontStyle.Bold);
                    break;
                default:
                    // Any TimeStatus value beyond the three handled ones throws.
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Passing null clears the focus but leaves the window's vessel name unchanged.
        /// </summary>
        public void SetCurrentVessel(Vessel vessel)
        {
            _focusedVessel = vessel;

            if (_focusedVessel != null)
            {
                _mapViewWindow.SetCurrentVessel(_focusedVessel.vesselName);
            }
        }

        public Vessel GetCurrentVessel()
        {
            return _focusedVessel;
        }

        public void SetNavButtonStates(bool enablePrev, bool enableNext)
        {
            _mapViewWindow.SetNavButtonStates(enablePrev, enableNext);
        }

        /// <summary>
        /// The RenderEnabled checks here and in Hide stop StartPostDisplay or EndPostDisplay from
        /// being called twice in a row.
        /// </summary>
        public void Show()
        {
            if (!_mapViewWindow.RenderEnabled)
            {
                _mapViewWindow.StartPostDisplay();
            }
        }

        public void Hide()
        {
            if (_mapViewWindow.RenderEnabled)
            {
                _mapViewWindow.EndPostDisplay();
            }
        }

        public void OnDestroy()
        {
            DebugHelper.Debug("LifeSupportMapView::OnDestroy");

            GameEvents.onPlanetariumTargetChanged.Remove(OnPlanetariumTargetChanged);
        }
    }
}
