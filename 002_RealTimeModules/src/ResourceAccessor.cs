using System;
using System.Globalization;
using System.Linq;

namespace RealTimeModules {
	/// <summary>
	/// Wraps either a stored snapshot resource or a live PartResource behind one interface, and the
	/// closures built in each constructor keep a reference to that source.
	/// </summary>
	internal sealed class ResourceAccessor {
		public double Amount { get; private set; }
		public double Capacity { get; private set; }
		public bool IsEnabled { get; private set; }
		public int Priority { get; private set; }

		private readonly Action<double> _setAmount;
		private readonly Action _refresh;

		public ResourceAccessor(ProtoPartResourceSnapshot resource, ProtoPartSnapshot part) {
			_refresh = () => {
				// Snapshot values are stored as text, so they are parsed and written with the
				// invariant culture to keep the decimal point independent of the system locale.
				Amount = double.Parse(resource.resourceValues.GetValue("amount"), CultureInfo.InvariantCulture);
				Capacity = double.Parse(resource.resourceValues.GetValue("maxAmount"), CultureInfo.InvariantCulture);
				IsEnabled = bool.Parse(resource.resourceValues.GetValue("flowState"));
			};

			_setAmount = x => {
				resource.resourceValues.SetValue("amount", x.ToString(CultureInfo.InvariantCulture));
				Amount = x;
			};

			var tankModules = part.modules
				.Where(x => x.moduleName == "TankPriorityModule")
				.ToList();

			// With several TankPriorityModule entries the smallest Priority wins, and with none
			// Priority is Int32.MaxValue.
			if (tankModules.Any()) {
				Priority = tankModules
					.Min(x => Utilities.GetSetting(x.moduleValues, "Priority", 0));
			}
			else {
				Priority = Int32.MaxValue;
			}

			// The properties are cached copies, so later changes to the source show only after
			// Refresh.
			_refresh();
		}

		public ResourceAccessor(PartResource resource) {
			_refresh = () => {
				Amount = resource.amount;
				Capacity = resource.maxAmount;
				IsEnabled = resource.flowState;
			};

			_setAmount = x => {
				resource.amount = x;
				Amount = x;
			};

			var tankModules = resource.part.FindModulesImplementing<TankPriorityModule>();

			if (tankModules.Any()) {
				Priority = tankModules.Min(x => x.Priority);
			}
			else {
				Priority = Int32.MaxValue;
			}

			_refresh();
		}

		public void Refresh() {
			_refresh();
		}

		/// <summary>
		/// The new amount is written without being checked against Capacity.
		/// </summary>
		public void SetAmount(double amount) {
			_setAmount(amount);
		}
	}
}
