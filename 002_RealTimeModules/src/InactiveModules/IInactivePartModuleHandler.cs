using UnityEngine;

namespace RealTimeModules.InactiveModules
{
	/// <summary>
	/// Interface enabling external processing of inactive PartModule data.
	/// </summary>
	internal interface IInactivePartModuleHandler
	{
		/// <summary>
		/// Processes the vessel module.
		/// </summary>
		/// <param name="vessel">Vessel being processed.</param>
		/// <param name="distanceFromSun">Distance from sun.</param>
		/// <param name="isInShadow">If set to <c>true</c> is in shadow.</param>
		/// <param name="timeDelta">Time differential between this and previous update (can be 0).</param>
		/// <param name="moduleInstanceConfig">Config node containing module instance data.</param>
		/// <param name="partModuleConfig">Part module reference configuration data.</param>
		void ProcessVesselModule(Vessel vessel, double distanceFromSun, bool isInShadow, double timeDelta, ConfigNode moduleInstanceConfig, object partModuleConfig);

		/// <summary>
		/// Loads the part module configuration.
		/// </summary>
		/// <returns>The part module configuration.</returns>
		/// <param name="node">Combined vessel config node containing module reference data.</param>
		/// <param name="partName">Part name.</param>
		object LoadPartModuleConfig(ConfigNode node, string partName);
	}

}
