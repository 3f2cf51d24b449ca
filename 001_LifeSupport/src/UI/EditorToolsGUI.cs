/*
 * Runs the editor's life-support tool window. It shows a crew-count box and, for oxygen and each
 * consumption resource, a label with the amount, the capacity and the remaining time. A flag lets
 * outside code set the crew count until the user edits the box or presses Update; Reset gives
 * control back to that code. It also owns a DetailsGUI, which it fills and shows for the editor's
 * start pod.
 */
using System.Collections.Generic;
using UnityGUIFramework;
using UnityGUIFramework.Controls;

namespace LifeSupport.UI {
    public class EditorToolsGUI : GUIWindow {
        private TextBoxControl _tbCrewCount;
        private ButtonControl _btnResetCrew;
        private ButtonControl _btnUpdate;
        private ButtonControl _btnResourceDetails;
        private LayoutControl _pnlResources;

        /// <summary>
        /// Keyed by resource name; Dictionary.Add throws if two consumptions share a resource name.
        /// </summary>
        private readonly IDictionary<string, LabelControl> _resourceLabels = new Dictionary<string, LabelControl>();

        private readonly DetailsGUI _detailsGUI;
        /// <summary>
        /// While true, the CrewCount setter overwrites the text box; while false, the value the
        /// user entered is kept.
        /// </summary>
        private bool _autoUpdateCrew;

        public EditorToolsGUI(string title, GUIFramework framework) : base(title, framework, typeof (EditorToolsGUI), "EditorTools.xml") {
            _btnResetCrew.ButtonPressed += BtnResetCrewOnButtonPressed;
            _btnUpdate.ButtonPressed += BtnUpdateOnButtonPressed;
            _tbCrewCount.TextChanged += TbCrewCountOnTextChanged;
            _btnResourceDetails.ButtonPressed += BtnResourceDetailsOnButtonPressed;

            _detailsGUI = new DetailsGUI("Resource Details", framework);
            _detailsGUI.IsDisplayDelegate = () => LifeSupportEditorTools.IsGUIEnabledOnToolbar;
            _resourceLabels.Add("Oxygen", CreateResourceControls("Oxygen"));
            foreach (Consumption consumption in LifeSupportController.Consumptions) {
                _resourceLabels.Add(consumption.Resource, CreateResourceControls(consumption.Resource));
            }

            _autoUpdateCrew = true;
            CrewCount = 0;
        }

        private void BtnResourceDetailsOnButtonPressed() {
            _detailsGUI.Display(EditorLogic.startPod, CrewCount);
            // The table is filled before the window is shown, so it opens with current data.
            _detailsGUI.StartPostDisplay(3);
        }

        private void TbCrewCountOnTextChanged(string s) {
            _autoUpdateCrew = false;
        }

        private void BtnUpdateOnButtonPressed() {
            _autoUpdateCrew = false;
        }

        private void BtnResetCrewOnButtonPressed() {
            _autoUpdateCrew = true;
        }

        private LabelControl CreateResourceControls(string resourceName) {
            LayoutControl lc = new LayoutControl {Direction = LayoutDirection.Horizontal};
            IList<GUIControl> children = lc.Children;
            // Each resource gets one horizontal row in the panel; only the amount label is kept,
            // so later updates can change its text.
            LabelControl name = new LabelControl {Width = 120, Text = resourceName};
            children.Add(name);
            LabelControl amount = new LabelControl {Width = 230, Text = "0/0, 0"};
            children.Add(amount);
            _pnlResources.Children.Add(lc);
            return amount;
        }

        public int CrewCount {
            get {
                int iVal;
                if (!int.TryParse(_tbCrewCount.Text, out iVal)) {
                    // Text that is not an integer reads as -1 instead of throwing.
                    iVal = -1;
                }
                return iVal;
            }
            set {
                // Writes are ignored once the user has taken over the crew count.
                if (!_autoUpdateCrew) return;
                _tbCrewCount.Text = value.ToString();
            }
        }

        public void UpdateResource(string name, double amount, double capacity) {
            // Names without a label are ignored.
            if (_resourceLabels.ContainsKey(name)) {
                string time = LifeSupportVesselHandler.FormatRemainingTime(amount, CrewCount, name);
                _resourceLabels[name].Text = string.Format("{0:f0}/{1:f0}, time: {2}", amount, capacity, time);
            }
        }
    }
}
