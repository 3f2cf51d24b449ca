using UnityEngine;

namespace RealTimeModules
{
	/// <summary>
	/// Priority assigned to the IVesselHandler. Special handling may be performed depending
	/// on the priority of handler
	/// </summary>
	public enum VesselHandlerPriority
	{
		/// <summary>
		/// Immediate processing of physically locked and activated vessels. Do not postpone their update.
		/// </summary>
		High = 1,
		/// <summary>
		/// Can postpone the immediate processing of physically locked vessels.Do not postpone if their execution
		/// exceeds time limit for postponement of vessel processors
		/// </summary>
		AboveNormal = 2,
		/// <summary>
		/// Can postpone the immediate processing of physically locked vessels.Can postpone their execution 
		/// until next kRPC call or time exceed limit for postponement of vessel processors
		/// </summary>
		Normal = 3,
		/// <summary>
		/// Can be postponed during the immediate processing of physically locked vessels. Can postpone their execution 
		/// until next Game update or time exceed limit for all vessel processors
		/// </summary>
		BelowNormal = 4,
		/// <summary>
		/// Can be postponed during the immediate processing of physically locked vessels. Immediately postpone their update
		/// until next Game update or time exceed limit for all vessel processors
		/// </summary>
		Low = 5,
	}

	/// <summary>
	/// Interface enabling external processing of vessel data.
	/// </summary>
	internal interface IVesselHandler
	{
		/// <summary>
		/// Initialize this instance.
		/// </summary>
		/// <param name="mode">Game mode type: regular game, Mission Builder, or Space Center.</param>
		void Initialize(KSPAddon.Startup mode);

		/// <summary>
		/// Processes the vessel.
		/// </summary>
		/// <param name="vessel">Vessel being processed.</param>
		/// <param name="timeDelta">Time differential between this and previous update (can be 0).</param>
		/// <param name="extensionObject">Combined module's instance data.</param>
		void ProcessVessel(Vessel vessel, double timeDelta, object extensionObject);

		/// <summary>
		/// Gets or sets the priority.
		/// </summary>
		/// <value>The priority.</value>
		VesselHandlerPriority Priority { get; set; }
	}
}
