/*
 * Holds one crew member's name plus a flat string map of saved values, and hands out typed data
 * items that read from and write back into that map. GetDataItem creates each item type once and
 * loads it from Values. Save pushes every created item's current values into Values before writing
 * the whole map to the node.
 */
#region

using System.Collections.Generic;
using System.Linq;

#endregion

namespace RealTimeModules
{
    public class CrewMemberData : IConfigNode
    {
        private readonly IList<CrewMemberDataItemBase> _dataItems = new List<CrewMemberDataItemBase>();

        public CrewMemberData()
        {
            
        }

        public CrewMemberData(string name):this()
        {
            Name = name;
        }

        public string Name { get; private set; }

        public IDictionary<string, string> Values = new Dictionary<string, string>();

        /// <summary>
        /// Matches the exact runtime type, so a subclass of T does not count. The first request
        /// builds the item from the current Values, so Load must run before items are requested for
        /// them to see saved data.
        /// </summary>
        public T GetDataItem<T>() where T : CrewMemberDataItemBase, new()
        {
            foreach (var dataItem in _dataItems)
            {
                if (dataItem.GetType() == typeof (T))
                    return (T) dataItem;
            }

            var newDataItem = new T();
            newDataItem.Load(Values);
            _dataItems.Add(newDataItem);
            return newDataItem;
        }

        #region Implementation of IConfigNode

        public void Load(ConfigNode node)
        {
            Name = node.GetValue("crewMemberName");

            foreach (ConfigNode.Value value in node.values)
            {
                if (value.name == "crewMemberName")
                    continue;
                Values.Add(value.name, value.value);
            }
        }

        public void Save(ConfigNode node)
        {
            node.AddOrSetNodeValue("crewMemberName", Name);
            // Requested items' values are set over the loaded ones, so raw keys belonging to items
            // never requested are kept.
            foreach (var value in _dataItems.SelectMany(dataItem=>dataItem.Save()))
            {
                Values[value.Key] = value.Value;
            }
            foreach (var keyValuePair in Values)
            {
                node.AddOrSetNodeValue(keyValuePair.Key, keyValuePair.Value);
            }
        }
    
        #endregion
    }
}
