namespace RealTimeModules
{
    /// <summary>
    /// Exposes a per-part tank priority in the in-flight part menu; it is not saved with the craft,
    /// because isPersistant is false.
    /// </summary>
    public class TankPriorityModule : PartModule
    {
        [KSPField(isPersistant = false, guiActive = true, guiName = "Tank Priority")]
        public int Priority;
    }
}
