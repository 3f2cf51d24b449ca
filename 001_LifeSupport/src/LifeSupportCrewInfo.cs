/*
 * Keeps, for one crew member, the universal time of the last consumption of each named resource,
 * and persists these as string key/value pairs.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RealTimeModules;

namespace LifeSupport {
	public class LifeSupportCrewInfo : CrewMemberDataItemBase
	{
		private readonly IDictionary<string, double> _lastConsuptionUTs = new Dictionary<string, double>();

		/// <summary>
		/// An unknown name returns 0, which callers receive as "never consumed".
		/// </summary>
		public double GetConsumptionUT(string name)
		{
			if (_lastConsuptionUTs.ContainsKey(name))
			{
				return _lastConsuptionUTs[name];
			}
			return 0;
		}
		/// <summary>
		/// Inserts or overwrites, so each name has exactly one entry.
		/// </summary>
		public void SetConsumptionUT(string name, double ut)
		{
			if (_lastConsuptionUTs.ContainsKey(name))
			{
				_lastConsuptionUTs[name] = ut;
			}
			else
			{
				_lastConsuptionUTs.Add(name, ut);
			}
		}

		protected override IEnumerable<KeyValuePair<string, string>> OnSave()
		{
			// Values are written and parsed in the invariant culture, so saves round-trip in any
			// culture.
			return _lastConsuptionUTs.Select(x => new KeyValuePair<string, string>(x.Key, x.Value.ToString(CultureInfo.InvariantCulture)));
		}

		protected override void OnLoad(IDictionary<string, string> sourceData)
		{
			// Clearing first makes a load replace all earlier state. A value that does not parse
			// as a double makes double.Parse throw.
			_lastConsuptionUTs.Clear();

			foreach (var item in sourceData)
			{
				_lastConsuptionUTs.Add(item.Key, double.Parse(item.Value, CultureInfo.InvariantCulture));
			}
		}
	}
}
