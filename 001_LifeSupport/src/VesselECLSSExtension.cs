/*
 * Holds per-vessel life support figures and a three-level time status. VesselECLSSExtension is
 * plain settable data; MapViewGUIController reads O2Amount, Co2Amount, CrewCount, EstimatedTime,
 * EstimatedCurrentTime, IsInAtmosphere and TimeStatus from it each frame.
 */
using RealTimeModules;
using UnityEngine;
using UnityGUIFramework;

namespace LifeSupport
{
    /// <summary>
    /// Ordered by severity; GetAliveTimeStatus returns these, and the map window colors them green,
    /// yellow and red.
    /// </summary>
    public enum TimeStatus
    {
        Normal       = 0,
        Warning      = 1,
        FinalWarning = 2
    }

    public class VesselECLSSExtension
    {
        public int CrewCount { get; set; }

        public double O2Amount { get; set; }
        public double O2Capacity { get; set; }

        public double Co2Amount { get; set; }
        public double Co2Capacity { get; set; }

        public double FoodAmount { get; set; }
        public double FoodCapacity { get; set; }
        public double FoodTime { get; set; }

        public double WaterAmount { get; set; }
        public double WaterCapacity { get; set; }
        public double WaterTime { get; set; }

        public double PreviousO2Amount { get; set; }
        public double EstimatedTime { get; set; }
        public double EstimatedCurrentTime { get; set; }
        public double LastUpdateConsumption { get; set; }

        public bool IsInAtmosphere { get; set; }

        public TimeStatus TimeStatus { get; set; }
    }
}
