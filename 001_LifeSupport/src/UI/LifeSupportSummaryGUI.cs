/*
 * Builds a map-view table of every vessel in FlightGlobals.Vessels showing oxygen, CO2 and two
 * time estimates, with the time column colored by status. UpdateTable does a mark-and-sweep: it
 * clears each cached VesselResourceInfo's IsUpdated flag, then refreshes or creates an entry for
 * each current vessel, then drops entries that were not refreshed. It then rebuilds the scroll
 * area's rows below its first child, with vessels ordered from shortest estimated time and NaN
 * estimates placed last. Each vessel's TableEntry row is created once and reused across refreshes,
 * and an optional toggle hides crewless vessels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityGUIFramework;
using UnityGUIFramework.Controls;

namespace LifeSupport.UI
{
    public class LifeSupportSummaryGUI : GUIWindow
    {
        /// <summary>
        /// Holds the state behind IsDisplayOnlyCrewChecked.
        /// </summary>
        private ToggleControl _tbDisplayWidthCrewOnly;
        private ButtonControl _btnClose;
        private ScrollAreaControl _saTable;
        /// <summary>
        /// Both dictionaries are keyed by vessel and kept in step, so an entry is added to and
        /// removed from both together.
        /// </summary>
        private readonly IDictionary<Vessel, VesselResourceInfo> _vesselResources = new Dictionary<Vessel, VesselResourceInfo>();
        private readonly IDictionary<Vessel, TableEntry> _tableEntries = new Dictionary<Vessel, TableEntry>();

        public LifeSupportSummaryGUI(string title, GUIFramework framework)
            : base(title, framework, typeof(LifeSupportSummaryGUI), "Summary.xml")
        {
            _btnClose.ButtonPressed += EndPostDisplay;
            // The window is displayed only while the map view is enabled.
            IsDisplayDelegate = () => MapView.MapIsEnabled;
        }

        public void UpdateTable()
        {
            // Starts the sweep, so any entry still false after the loop below belongs to a vessel
            // no longer in FlightGlobals.Vessels.
            foreach (VesselResourceInfo info in _vesselResources.Values)
                info.IsUpdated = false;

            foreach(Vessel vessel in FlightGlobals.Vessels)
            {
                // A vessel seen for the first time gets its info and its row together, and later
                // refreshes reuse both.
                if(!_vesselResources.ContainsKey(vessel))
                {
                    _vesselResources.Add(vessel, new VesselResourceInfo(vessel));
                    _tableEntries.Add(vessel, new TableEntry(vessel));
                }

                // Update sets IsUpdated back to true, which marks the entry as live.
                _vesselResources[vessel].Update();
            }

            // The values are copied to a list because removing from the dictionary while
            // enumerating its Values would throw.
            List<VesselResourceInfo> values = _vesselResources.Values.ToList();

            for(int x = 0; x < values.Count; x++)
            {
                VesselResourceInfo info = values[x];
                if (!info.IsUpdated)
                {
                    _vesselResources.Remove(info.Vessel);
                    _tableEntries.Remove(info.Vessel);
                    // Stepping x back means the item that moved into slot x is checked next; with
                    // [A, B, C] and A stale, B moves to index 0 and is still examined.
                    values.RemoveAt(x);
                    x--;
                }
            }

            // Only the first child is kept, and every data row is re-added below it.
            while (_saTable.Children.Count > 1)
                _saTable.Children.RemoveAt(1);

            //sorting for estimated time
            foreach(KeyValuePair<Vessel, VesselResourceInfo> pairInfo in _vesselResources.Where(x => !double.IsNaN(x.Value.EstimatedTime)).OrderBy(x => x.Value.EstimatedTime))
            {
                // When the crew-only toggle is on, crewless vessels are skipped here and in the
                // NaN loop.
                if (IsDisplayOnlyCrewChecked && pairInfo.Value.CrewCount == 0) continue;
                // The cached row is refreshed in place and re-added, so no controls are rebuilt.
                TableEntry tableEntry = _tableEntries[pairInfo.Key];
                tableEntry.Update(pairInfo.Value);
                _saTable.Children.Add(tableEntry.RootControl);
            }

            // NaN estimates are handled separately because the default double ordering puts NaN
            // before every number, which would place these rows at the top instead of the bottom.
            foreach(KeyValuePair<Vessel, VesselResourceInfo> pairInfo in _vesselResources.Where(x => double.IsNaN(x.Value.EstimatedTime)))
            {
                if (IsDisplayOnlyCrewChecked && pairInfo.Value.CrewCount == 0) continue;
                TableEntry tableEntry = _tableEntries[pairInfo.Key];
                tableEntry.Update(pairInfo.Value);
                _saTable.Children.Add(tableEntry.RootControl);
            }
        }

        public bool IsDisplayOnlyCrewChecked
        {
            get { return _tbDisplayWidthCrewOnly.IsChecked; }
            set { _tbDisplayWidthCrewOnly.IsChecked = value; }
        }

        /// <summary>
        /// Snapshot of one vessel's life-support figures, copied from GetVesselInfo on each Update,
        /// plus the sweep flag.
        /// </summary>
        private sealed class VesselResourceInfo
        {
            public VesselResourceInfo(Vessel vessel)
            {
                Vessel = vessel;
            }

            public Vessel Vessel { get; private set; }

            public int CrewCount { get; private set; }

            public double O2Amount { get; private set; }

            public double Co2Amount { get; private set; }

            public double EstimatedTime { get; private set; }

            public double EstimatedTimeCurrent { get; private set; }

            public TimeStatus TimeStatus { get; private set; }

            public bool IsInAtmosphere { get; private set; }

            public void Update()
            {
                VesselECLSSExtension resInfo = LifeSupportVesselHelpers.GetVesselInfo(Vessel);

                CrewCount = resInfo.CrewCount;

                O2Amount = resInfo.O2Amount;
                Co2Amount = resInfo.Co2Amount;
                IsInAtmosphere = resInfo.IsInAtmosphere;
                // With no crew, both times become NaN, and UpdateTable uses NaN to move the row to
                // the end.
                if (CrewCount == 0)
                    EstimatedTimeCurrent = EstimatedTime = double.NaN;
                else
                {
                    EstimatedTime = resInfo.EstimatedTime;
                    EstimatedTimeCurrent = resInfo.EstimatedCurrentTime;
                }
                TimeStatus = resInfo.TimeStatus;
                // Set last, after every figure has been copied, so the entry counts as refreshed
                // for this sweep.
                IsUpdated = true;
            }

            public bool IsUpdated { get; set; }
        }

        /// <summary>
        /// One horizontal row of a 240-wide name label and four text boxes (100, 100, 170, 170),
        /// for 780 in total, built once per vessel.
        /// </summary>
        private sealed class TableEntry
        {
            public TableEntry(Vessel vessel)
            {
                Vessel = vessel;
                RootControl = new LayoutControl {Direction = LayoutDirection.Horizontal};

                NameLabel = new LabelControl
                                {
                                    Width = 240,
                                    Text = vessel.vesselName,
                                    Align = TextAnchor.MiddleCenter,
                                    TextColor = Color.white,
                                    Style = FontStyle.Normal
                                };
                RootControl.Children.Add(NameLabel);

                // The vessel.name text given to each box here is replaced on the first Update.
                O2TextBox = new TextBoxControl
                                {
                                    Width = 100,
                                    Text = vessel.name,
                                    TextColor = Color.white,
                                    Enabled = false,
                                    Style = FontStyle.Normal
                                };
                RootControl.Children.Add(O2TextBox);

                Co2TextBox = new TextBoxControl
                {
                    Width = 100,
                    Text = vessel.name,
                    TextColor = Color.white,
                    Enabled = false,
                    Style = FontStyle.Normal
                };
                RootControl.Children.Add(Co2TextBox);

                TimeTextBox = new TextBoxControl
                                  {
                                      Width = 170,
                                      Text = vessel.name,
                                      TextColor = Color.white,
                                      Enabled = false,
                                      Style = FontStyle.Normal
                                  };
                RootControl.Children.Add(TimeTextBox);

                TimeCurrentTextBox = new TextBoxControl
                {
                    Width = 170,
                    Text = vessel.name,
                    TextColor = Color.white,
                    Enabled = false,
                    Style = FontStyle.Normal
                };
                RootControl.Children.Add(TimeCurrentTextBox);
            }

            public Vessel Vessel { get; private set; }

            public LayoutControl RootControl { get; private set; }

            public LabelControl NameLabel { get; private set; }
            public TextBoxControl O2TextBox { get; private set; }

            public TextBoxControl Co2TextBox { get; private set; }

            public TextBoxControl TimeTextBox { get; private set; }

            public TextBoxControl TimeCurrentTextBox { get; private set; }

            public void Update(VesselResourceInfo resourceInfo)
            {
                // The name is reread on each update instead of being kept from construction.
                NameLabel.Text = Vessel.vesselName;

                // Amounts use four decimals, so 1.5 shows as "1.5000".
                O2TextBox.Text = string.Format("{0:f4}", resourceInfo.O2Amount);
                Co2TextBox.Text = string.Format("{0:f4}", resourceInfo.Co2Amount);
                TimeTextBox.Text = LifeSupportVesselHandler.FormatTime(resourceInfo.EstimatedTime, resourceInfo.IsInAtmosphere);
                TimeCurrentTextBox.Text = LifeSupportVesselHandler.FormatTime(resourceInfo.EstimatedTimeCurrent, resourceInfo.IsInAtmosphere);

                // Only the first time box is recolored, and the current-time box keeps the white
                // it was built with.
                switch(resourceInfo.TimeStatus)
                {
                    case TimeStatus.Normal:
                        TimeTextBox.TextColor = Color.green;
                        TimeTextBox.Style = FontStyle.Normal;
                        break;
                    case TimeStatus.Warning:
                        TimeTextBox.TextColor = Color.yellow;
                        TimeTextBox.Style = FontStyle.Normal;
                        break;
                    case TimeStatus.FinalWarning:
                        TimeTextBox.TextColor = Color.red;
                        TimeTextBox.Style = FontStyle.Bold;
                        break;
                    default:
                        // Any other status throws, and the exception propagates out of
                        // UpdateTable.
                        throw new ArgumentOutOfRangeException();
                }
            }
        }
    }
}
