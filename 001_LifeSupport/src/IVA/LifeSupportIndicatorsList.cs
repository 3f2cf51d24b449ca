/*
 * Loads each 'indicator' child node of a config node into a list of indicators and enumerates
 * them. CloneItemsTo gives another list its own shallow copies, so each holder can assign
 * renderers separately.
 */
using System.Collections;
using System.Collections.Generic;
using UnityGUIFramework;

namespace LifeSupport.IVA
{
    public class LifeSupportIndicatorsList : IConfigNode, IEnumerable<LifeSupportIndicator>
    {
        public IList<LifeSupportIndicator> list = new List<LifeSupportIndicator>();

        public void Load(ConfigNode node)
        {
            DebugHelper.Debug("LifeSupportIndicatorsList::Load");
            var indicators = node.GetNodes("indicator");
            DebugHelper.Debug("Found {0} indicator(s)", indicators.Length);
            foreach (var indicatorNode in indicators)
            {
                // Load appends without clearing, so loading twice duplicates the indicators.
                list.Add(new LifeSupportIndicator(indicatorNode));
            }
        }

        public void Save(ConfigNode node)
        {
            // nothing to save - do not save the list
        }

        public IEnumerator<LifeSupportIndicator> GetEnumerator()
        {
            return list.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public int Count { get { return list.Count; } }

        public void CloneItemsTo(LifeSupportIndicatorsList newList)
        {
            // The target is cleared first, so its old entries are dropped rather than merged.
            newList.list.Clear();
            foreach (var item in list)
            {
                newList.list.Add(item.Clone());
            }
        }
    }
}
