/*
 * Keeps one crew member's name and the universal times of their last meal and drink, and copies
 * these to and from a config node.
 */
using System.Globalization;
using RealTimeModules;

namespace LifeSupport
{
    public class CrewMemberData : IConfigNode
    {
        public string Name { get; private set; }
        public double LastMealUT { get; set; }
        public double LastDrinkUT { get; set; }

        public CrewMemberData()
        {
            // A new record starts both times at double.MinValue, whereas Load uses 0 when a key is
            // missing.
            LastMealUT = LastDrinkUT = double.MinValue;
        }

        public CrewMemberData(string name)
            : this()
        {
            Name = name;
        }

        public void Load(ConfigNode node)
        {
            Name = node.GetValue("crewMemberName");
            LastMealUT = node.GetSetting("lastMealUT", 0.0);
            LastDrinkUT = node.GetSetting("lastDrinkUT", 0.0);
        }

        public void Save(ConfigNode node)
        {
            node.AddOrSetNodeValue("crewMemberName", Name);
            // Invariant culture keeps the saved text the same whatever the player's locale.
            node.AddOrSetNodeValue("lastMealUT", LastMealUT.ToString(CultureInfo.InvariantCulture));
            node.AddOrSetNodeValue("lastDrinkUT", LastDrinkUT.ToString(CultureInfo.InvariantCulture));
        }
    }
}
