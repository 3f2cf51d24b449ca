/*
 * A part module that shows a small ECLSS status window in flight, refreshed each frame from the
 * vessel's life-support record. OnStart sets default warning levels, subscribes to vessel changes
 * and builds the window near the bottom-right corner with its buttons and navigation pane turned
 * off. The window closes when the player switches to another vessel or the module is destroyed,
 * and a part action toggles it.
 */
using System;
using LifeSupport.UI;
using UnityEngine;
using UnityGUIFramework;

namespace LifeSupport
{
    public class LifeSupportEVAModule : PartModule
    {
        public const string EVAPropellantResourceName = "EVA Propellant";

        /// <summary>
        /// Persisted with the part, so the levels and the shown flags survive save and load.
        /// </summary>
        [KSPField(isPersistant = true)]
        public double WarningLevel;
        [KSPField(isPersistant = true)]
        public double FinalWarningLevel;
        [KSPField(isPersistant = true)]
        public bool WarningDisplayed;
        [KSPField(isPersistant = true)]
        public bool FinalWarningDisplayed;

        private LifeSupportVesselGUI _eclssGUIWindow;

        public override void OnStart(StartState state)
        {
            DebugHelper.Debug("LifeSupportEVAModule::OnStart");

            // Zero counts as unset, so a saved level of exactly 0 is also replaced with 25 or 5.
            if (WarningLevel == 0)
                WarningLevel = 25;
            if (FinalWarningLevel == 0)
                FinalWarningLevel = 5;


            base.OnStart(state);

            // OnDestroy removes this handler; without that, it would keep firing after the module
            // is gone.
            GameEvents.onVesselChange.Add(OnVesselChange);

            InitGUI();
            ToggleGUI();
        }

        private void OnVesselChange(Vessel data)
        {
            // Only a switch to another vessel closes the window; switching to this one does
            // nothing.
            if (!ReferenceEquals(FlightGlobals.ActiveVessel, vessel) && _eclssGUIWindow.RenderEnabled)
            {
                _eclssGUIWindow.EndPostDisplay();
            }
        }

        private void InitGUI()
        {
            _eclssGUIWindow = new LifeSupportVesselGUI("ECLSS Status", LifeSupportController.Framework);
            _eclssGUIWindow.SetButtonsState(false);
            _eclssGUIWindow.CloseClicked += () => { _eclssGUIWindow.EndPostDisplay(); };
            _eclssGUIWindow.SetNavigationPaneVisible(false);
            // The window is hidden while the map view is open.
            _eclssGUIWindow.IsDisplayDelegate = () => !MapView.MapIsEnabled;
            _eclssGUIWindow.SetConsumeButtonStatus(false);
            _eclssGUIWindow.SetSummaryButtonStatus(false);

            // Placed 40 pixels from the right and bottom edges, e.g. a 300-wide window on a
            // 1920-wide display gets Left 1580.
            _eclssGUIWindow.Left = Display.main.renderingWidth - _eclssGUIWindow.Width - 40;
            _eclssGUIWindow.Top = Display.main.renderingHeight - _eclssGUIWindow.Height - 40;
        }

        [KSPEvent(name = "TOGGLE_ECLSS_GUI", guiName = "Toggle ECLSS GUI", guiActive = true)]
        public void ToggleGUI()
        {
            if (!_eclssGUIWindow.RenderEnabled)
            {
                _eclssGUIWindow.StartPostDisplay(CloseBehavior.Immediately);
            }
            else
            {
                _eclssGUIWindow.EndPostDisplay();
            }
        }

        private void UpdateGUI()
        {
            // Also covers Update calls that arrive before the window exists.
            if (_eclssGUIWindow == null || !_eclssGUIWindow.RenderEnabled)
                return;

            var ext = vessel.GetVesselInfo();
            // A null record skips the frame, and the window keeps its previous values.
            if (ext == null)
            {
                DebugHelper.Debug("Vessel extension is null - this is normal if this message is only displayed once");
                return;
            }

            _eclssGUIWindow.UpdateData(ext.O2Amount, ext.Co2Amount, ext.CrewCount, ext.EstimatedTime, ext.EstimatedCurrentTime, ext.IsInAtmosphere);
            // The estimated-time text is green, yellow or bold red by status; any other status
            // throws.
            switch (ext.TimeStatus)
            {
                case TimeStatus.Normal:
                    _eclssGUIWindow.SetEstimatedTimeStyle(Color.green, FontStyle.Normal);
                    break;
                case TimeStatus.Warning:
                    _eclssGUIWindow.SetEstimatedTimeStyle(Color.yellow, FontStyle.Normal);
                    break;
                case TimeStatus.FinalWarning:
                    _eclssGUIWindow.SetEstimatedTimeStyle(Color.red, FontStyle.Bold);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public void Update()
        {
            // Outside flight scenes the window is left untouched.
            if (!HighLogic.LoadedSceneIsFlight)
                return;
            UpdateGUI();
        }

        public void OnDestroy()
        {
            DebugHelper.Debug("LifeSupportEVAModule::OnDestroy");
            GameEvents.onVesselChange.Remove(OnVesselChange);
            if (_eclssGUIWindow != null && _eclssGUIWindow.RenderEnabled)
            {
                _eclssGUIWindow.EndPostDisplay();
            }
        }
    }
}
