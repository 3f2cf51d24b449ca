using UnityEngine;

namespace RealTimeModules
{
	/// <summary>
	/// Class preserving a particular resource amount and capacity.
	/// </summary>
	public sealed class VesselResourceInfo
	{
		/// <summary>
		/// Gets the resource info.
		/// </summary>
		/// <value>The resource info.</value>
		public string ResourceInfo { get; private set; }

		/// <summary>
		/// Gets or sets the amount.
		/// </summary>
		/// <value>The amount.</value>
		public double Amount { get; set; }

		/// <summary>
		/// Gets or sets the capacity.
		/// </summary>
		/// <value>The capacity.</value>
		public double Capacity { get; set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="RealTimeModules.VesselResourceInfo"/> class.
		/// </summary>
		/// <param name="resourceInfo">Resource info.</param>
		public VesselResourceInfo(string resourceInfo)
		{
			// The constructor sets only the name; Amount and Capacity start at 0 until a caller
			// assigns them, and neither is checked against the other or for being negative.
			ResourceInfo = resourceInfo;
		}
	}

}
