namespace RealTimeModules
{
    /// <summary>
    /// Exposes a per-part tank priority in the in-flight part menu; it is saved with the craft, so
    /// vessels on rails read it from their snapshot.
    /// </summary>
    public class TankPriorityModule : PartModule
    {
        [KSPField(isPersistant = true, guiActive = true, guiName = "Tank Priority")]
        public int Priority;
    }
}
