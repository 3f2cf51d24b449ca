/*
 * Window that lists each resource of one vessel with its amount, capacity and change since the
 * last refresh, one row per resource. The layout comes from ResourcesDisplay.xml through the
 * GUIWindow base. Rows are ResourceEntry objects kept in a dictionary by resource name and put
 * back into the scroll area on each Update. SetVessel must be called before Update while the
 * window renders, and the window is shown only while map view is enabled.
 */
using System.Collections.Generic;
using System.Linq;
using RealTimeModules;
using UnityEngine;
using UnityGUIFramework;
using UnityGUIFramework.Controls;

namespace LifeSupport.UI
{
    public class ResourcesDisplayGUI : GUIWindow
    {
        private ButtonControl _btnClose;
        private ScrollAreaControl _saTable;

        private Vessel _vessel;

        private readonly IDictionary<string, ResourceEntry> _resourceEntries = new Dictionary<string, ResourceEntry>();

        public ResourcesDisplayGUI(string title, GUIFramework framework)
            : base(title, framework, typeof(ResourcesDisplayGUI), "ResourcesDisplay.xml")
        {
            // The close button is used right after the base constructor returns, so it must
            // already be set by then.
            _btnClose.ButtonPressed += Hide;

            IsDisplayDelegate = () => MapView.MapIsEnabled;
        }

        public void SetVessel(Vessel vessel)
        {
            _vessel = vessel;
        }

        /// <summary>
        /// Mark-and-sweep refresh: all entries are marked stale, each current resource updates or
        /// creates its entry, and stale ones are removed; e.g. entries Oxygen and CO2, with the
        /// vessel now holding Oxygen and Food, leave Oxygen updated, add Food and drop CO2.
        /// </summary>
        public void Update()
        {
            if (!RenderEnabled)
                return;

            var vesselResources = _vessel.GetVesselResources();

            foreach (var entry in _resourceEntries.Values)
            {
                entry.Updated = false;
            }

            foreach (var currentResource in vesselResources)
            {
                if (!_resourceEntries.ContainsKey(currentResource.Key))
                    _resourceEntries.Add(currentResource.Key, new ResourceEntry(currentResource.Key));

                _resourceEntries[currentResource.Key].Update(currentResource.Value);
            }

            var itemsList = _resourceEntries.Values.ToList();

            for (int i = 0; i < itemsList.Count; i++)
            {
                var item = itemsList[i];

                if (item.Updated == false)
                {
                    itemsList.RemoveAt(i);
                    _resourceEntries.Remove(item.ResourceName);
                    // Stepping back keeps the index on the element that moved into the removed
                    // slot.
                    i--;
                }
            }

            // The table's first child is kept and every row after it is rebuilt, in the
            // dictionary's enumeration order.
            while (_saTable.Children.Count > 1)
            {
                _saTable.Children.RemoveAt(1);
            }

            foreach (var value in _resourceEntries.Values)
            {
                _saTable.Children.Add(value.RootControl);
            }
        }

        public void Display()
        {
            StartPostDisplay();
        }
        
        public void Hide()
        {
            EndPostDisplay();
        }

        #region Nested type: ResourceEntry

        /// <summary>
        /// One horizontal row: a 240-wide name label and three disabled 150-wide text boxes for
        /// amount, capacity and difference.
        /// </summary>
        private sealed class ResourceEntry
        {
            private readonly TextBoxControl _tbAmount;
            private readonly TextBoxControl _tbCapacity;
            private readonly TextBoxControl _tbDifference;

            /// <summary>
            /// Amount seen on the previous Update; it starts at 0, so the first refresh shows the
            /// whole amount as a positive difference.
            /// </summary>
            private double _prevLevel;

            public string ResourceName { get; private set; }

            public LayoutControl RootControl { get; private set; }

            public bool Updated { get; set; }

            public ResourceEntry(string resourceName)
            {
                ResourceName = resourceName;

                RootControl = new LayoutControl() { Direction = LayoutDirection.Horizontal };

                var lblResName = new LabelControl()
                {
                    Width = 240,
                    Text = resourceName,
                    Align = TextAnchor.MiddleCenter,
                    TextColor = Color.white,
                    Style = FontStyle.Normal
                };

                RootControl.Children.Add(lblResName);

                _tbAmount = new TextBoxControl()
                {
                    Width = 150,
                    Text = string.Empty,
                    TextColor = Color.white,
                    Enabled = false,
                    Style = FontStyle.Normal
                };

                RootControl.Children.Add(_tbAmount);

                _tbCapacity = new TextBoxControl()
                {
                    Width = 150,
                    Text = string.Empty,
                    TextColor = Color.white,
                    Enabled = false,
                    Style = FontStyle.Normal
                };

                RootControl.Children.Add(_tbCapacity);

                _tbDifference = new TextBoxControl()
                {
                    Width = 150,
                    Text = string.Empty,
                    TextColor = Color.white,
                    Enabled = false,
                    Style = FontStyle.Normal
                };

                RootControl.Children.Add(_tbDifference);
            }

            public void Update(VesselResourceInfo resourceInfo)
            {
                _tbAmount.Text = string.Format("{0:f8}", resourceInfo.Amount);
                _tbCapacity.Text = string.Format("{0:f8}", resourceInfo.Capacity);

                // E.g. 10 followed by 9.5 shows "-0.50000000" in red; an unchanged amount shows
                // "+0.00000000" in green.
                double difference = resourceInfo.Amount - _prevLevel;

                bool isDifferencePositive = difference >= 0;

                _tbDifference.TextColor = isDifferencePositive ? Color.green : Color.red;
                _tbDifference.Text = string.Format("{0}{1:f8}", isDifferencePositive ? "+" : "", difference);

                _prevLevel = resourceInfo.Amount;

                Updated = true;
            }
        }
        #endregion
    }
}
