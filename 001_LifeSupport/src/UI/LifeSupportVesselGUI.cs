/*
 * Per-vessel window that shows oxygen, CO2, crew count and two time estimates, and holds no logic
 * of its own. Each button press is turned into a public event, and the owner drives the display
 * through the Set… methods and UpdateData. Pressing Close only raises CloseClicked and leaves
 * hiding the window to whoever handles the event.
 */
using System;
using UnityGUIFramework;
using UnityGUIFramework.Controls;
using UnityEngine;

namespace LifeSupport.UI
{
    public class LifeSupportVesselGUI : GUIWindow
    {
        public LifeSupportVesselGUI(string title, GUIFramework framework)
            : base(title, framework, typeof(LifeSupportVesselGUI), "ECLSSVesselGUI.xml")
        {
            // Each button is routed through its own protected virtual raiser, so a subclass can
            // override one action without touching the others.
            _btnConsumeReserve.ButtonPressed += OnConsumeReserveClicked;
            _btnDisplaySummary.ButtonPressed += OnSummaryClicked;
            _btnClose.ButtonPressed += OnCloseClicked;
            _btnPrevVessel.ButtonPressed += OnPreviousClicked;
            _btnNextVessel.ButtonPressed += OnNextClicked;
            _btnDisplayResources.ButtonPressed += OnDisplayResourcesClicked;
        }

        public event Action CloseClicked;

        protected virtual void OnCloseClicked()
        {
            // Each raiser copies the delegate to a local before the null check, so an unsubscribe
            // between the check and the call cannot leave a null handler to invoke.
            Action handler = CloseClicked;
            if (handler != null) handler();
        }

        public event Action ConsumeReserveClicked;

        protected virtual void OnConsumeReserveClicked()
        {
            Action handler = ConsumeReserveClicked;
            if (handler != null) handler();
        }

        public event Action SummaryClicked;

        protected virtual void OnSummaryClicked()
        {
            Action handler = SummaryClicked;
            if (handler != null) handler();
        }

        public event Action PreviousClicked;

        protected virtual void OnPreviousClicked()
        {
            Action handler = PreviousClicked;
            if (handler != null) handler();
        }

        public event Action NextClicked;

        protected virtual void OnNextClicked()
        {
            Action handler = NextClicked;
            if (handler != null) handler();
        }

        public event Action DisplayResourcesClicked;

        protected virtual void OnDisplayResourcesClicked()
        {
            Action handler = DisplayResourcesClicked;
            if (handler != null) handler();
        }

        public void SetCurrentVessel(string name)
        {
            _lblCurrentVessel.Text = name;
        }

        /// <summary>
        /// Despite the plural name, this affects only the Close button.
        /// </summary>
        public void SetButtonsState(bool closeEnabled)
        {
            _btnClose.Enabled = closeEnabled;
        }

        /// <summary>
        /// Changes visibility only and leaves Enabled as it is.
        /// </summary>
        public void SetSummaryButtonStatus(bool isVisible)
        {
            _btnDisplaySummary.Visible = isVisible;
        }

        /// <summary>
        /// Shows or hides the whole pane that holds the previous, next and current-vessel controls.
        /// </summary>
        public void SetNavigationPaneVisible(bool isVisible)
        {
            _pntNavPane.Visible = isVisible;
        }

        public void SetResourceSummaryStatus(bool isVisible)
        {
            _btnDisplayResources.Visible = isVisible;
        }

        /// <summary>
        /// Each flag applies to one button, so the owner can disable Previous at the first vessel
        /// and Next at the last.
        /// </summary>
        public void SetNavButtonStates(bool enablePrev, bool enableNext)
        {
            _btnPrevVessel.Enabled = enablePrev;
            _btnNextVessel.Enabled = enableNext;
        }

        public void SetConsumeButtonStatus(bool visible, bool enabled = true, string tooltip = null)
        {
            // The tooltip is assigned even when the button is being hidden, and omitting it clears
            // any earlier tooltip to null.
            _btnConsumeReserve.Tooltip = tooltip;
            if(!visible)
            {
                // When hidden, Enabled is left as it was and is not set until the button is shown
                // again.
                _btnConsumeReserve.Visible = false;
                return;
            }

            _btnConsumeReserve.Visible = true;
            _btnConsumeReserve.Enabled = enabled;
        }

        /// <summary>
        /// The style applies to the first estimate box only, and the regeneration estimate keeps
        /// its own look.
        /// </summary>
        public void SetEstimatedTimeStyle(Color color, FontStyle style)
        {
            _tbEstimatedTime.TextColor = color;
            _tbEstimatedTime.Style = style;
        }

        public void UpdateData(double oxygenAmount, double co2Amount, int crewCount, double aliveTime, double aliveTimeWithRegen, bool isInAtmosphere)
        {
            // Amounts use four decimals, so 0.25 shows as "0.2500".
            _tbCurrentOxygenCount.Text = string.Format("{0:f4}", oxygenAmount);
            _tbCurrentCo2Count.Text = string.Format("{0:f4}", co2Amount);
            _tbCurrentCrewCount.Text = crewCount.ToString();
            // Both times pass the same atmosphere flag to FormatTime, so the two boxes always
            // share that formatting mode.
            _tbEstimatedTime.Text =  LifeSupportVesselHandler.FormatTime(aliveTime, isInAtmosphere);
            _tbEstimatedTimeRegen.Text = LifeSupportVesselHandler.FormatTime(aliveTimeWithRegen, isInAtmosphere);
        }

        private readonly TextBoxControl _tbCurrentCrewCount;
        private readonly TextBoxControl _tbCurrentOxygenCount;
        private readonly TextBoxControl _tbCurrentCo2Count;
        private readonly TextBoxControl _tbEstimatedTime;
        private readonly TextBoxControl _tbEstimatedTimeRegen;
        private readonly ButtonControl _btnConsumeReserve;
        private readonly ButtonControl _btnDisplaySummary;
        private readonly ButtonControl _btnDisplayResources;
        private readonly ButtonControl _btnClose;
        private readonly LayoutControl _pntNavPane;
        private readonly ButtonControl _btnPrevVessel;
        private readonly LabelControl _lblCurrentVessel;
        private readonly ButtonControl _btnNextVessel;
    }
}
