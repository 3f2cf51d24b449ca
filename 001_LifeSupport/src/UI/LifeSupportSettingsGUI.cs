/*
 * Lets the user set two oxygen levels with sliders for one vessel, showing each as a rounded
 * percentage beside an estimate of how long the vessel's oxygen lasts at that level, and hands the
 * chosen pair to subscribers of Save. ShowForVessel must run first, because it stores the vessel
 * the estimates use, seeds both sliders and labels, and starts display if the window is not
 * rendering. Save raises the event and then hides the window, clearing the vessel. Close only ends
 * display and leaves the vessel set.
 */
using System;
using UnityEngine;
using UnityGUIFramework;
using UnityGUIFramework.Controls;

namespace LifeSupport.UI
{
    /// <summary>
    /// Displays settings for a given vessel to view and change
    /// settings.
    /// </summary>
    public class LifeSupportSettingsGUI : GUIWindow
    {
        /// <summary>
        /// The {0} slot gets the formatted duration from UpdateLabelValue.
        /// </summary>
        private const string WarningTextFormat =
            "Currently it will be approximately {0} before oxygen will be depleted.";

        public LifeSupportSettingsGUI(string title, GUIFramework framework)
            : base(title, framework, typeof(LifeSupportSettingsGUI), "LifeSupportSettings.xml")
        {
            // Close goes straight to EndPostDisplay, so it skips Hide and leaves _vessel set.
            _btnSave.ButtonPressed += BtnSaveOnButtonPressed;
            _btnClose.ButtonPressed += EndPostDisplay;
            _slWarning.ValueChanged += SlWarningOnValueChanged;
            _slFinalWarning.ValueChanged += SlFinalWarningOnValueChanged;
        }

        private void BtnSaveOnButtonPressed()
        {
            // Subscribers get the rounded values, and the event fires before Hide clears the
            // vessel.
            OnSave(WarningLevel, FinalWarningLevel);
            Hide();
        }

        /// <summary>
        /// Event that is fired when required to save settings.
        /// </summary>
        public event Action<double, double> Save;

        protected virtual void OnSave(double warningLevel, double finalWarningLevel)
        {
            // Copying the delegate to a local means an unsubscribe between the null check and the
            // call cannot leave a null handler to invoke.
            Action<double, double> handler = Save;
            if (handler != null) handler(warningLevel, finalWarningLevel);
        }

        public double WarningLevel
        {
            get
            {
                // Rounds to one decimal so the value matches the label's f1 format, for example
                // 12.34 becomes 12.3.
                return Math.Round(_slWarning.Value, 1);
            }
        }

        public double FinalWarningLevel
        {
            get
            {
                return Math.Round(_slFinalWarning.Value, 1);
            }
        }

        private void SlFinalWarningOnValueChanged(float f)
        {
            // The slider's float argument is ignored, and the label reads the rounded property
            // instead.
            UpdateLabelValue(_lblFinalWarningPercent, _lblFinalWarning, FinalWarningLevel);
        }

        private void SlWarningOnValueChanged(float f)
        {
            UpdateLabelValue(_lblWarningPercent, _lblWarning, WarningLevel);
        }

        private void UpdateLabelValue(LabelControl labelPercent, LabelControl labelLength, double val)
        {
            // For a level of 12.3 this shows "12.3%".
            labelPercent.Text = string.Format("{0:f1}%", val);
            // Depends on _vessel set by ShowForVessel, and formats the time with the atmosphere
            // flag false.
            labelLength.Text =
                string.Format(WarningTextFormat,
                    LifeSupportVesselHandler.FormatTime(
                        LifeSupportVesselHelpers.CalculateMaximumAliveTime(_vessel, val), false));
        }

        public void ShowForVessel(Vessel vessel, double warningLevel, double finalWarningLevel)
        {
            _vessel = vessel;
            // The slider holds a float, so the incoming doubles are narrowed here.
            _slWarning.Value = (float) warningLevel;
            _slFinalWarning.Value = (float) finalWarningLevel;
            // Both labels are refreshed explicitly so they match the new vessel whether or not
            // setting Value raised ValueChanged.
            UpdateLabelValue(_lblWarningPercent, _lblWarning, WarningLevel);
            UpdateLabelValue(_lblFinalWarningPercent, _lblFinalWarning, FinalWarningLevel);

            // Calling again while the window is shown only reseeds the controls and does not start
            // display a second time.
            if (!RenderEnabled)
                StartPostDisplay(3);
        }

        public void Hide()
        {
            _vessel = null;
            if(RenderEnabled)
                EndPostDisplay();
        }

        /// <summary>
        /// Null until ShowForVessel runs and again after Hide.
        /// </summary>
        private Vessel _vessel;
        private readonly SliderControl _slWarning;
        private readonly LabelControl _lblWarningPercent;
        private readonly LabelControl _lblWarning;
        private readonly SliderControl _slFinalWarning;
        private readonly LabelControl _lblFinalWarningPercent;
        private readonly LabelControl _lblFinalWarning;
        private readonly ButtonControl _btnSave;
        private readonly ButtonControl _btnClose;
    }
}
