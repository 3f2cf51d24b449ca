/*
 * Bridges the untyped handler interface to a typed config. The registry stores whatever
 * LoadPartModuleConfig returns as object and hands it back to ProcessVesselModule, where it is
 * cast to T, so a config of another type fails with InvalidCastException.
 */
namespace RealTimeModules.InactiveModules
{
    public abstract class InactivePartModuleHandlerBase<T> : IInactivePartModuleHandler where T : class
    {
        protected abstract T LoadPartModuleConfig(ConfigNode node, string partName);

        protected abstract void ProcessVesselModule(Vessel vessel, double distanceFromSun, bool isInShadow, double timeDelta, ConfigNode moduleInstanceConfig, T configData);

        void IInactivePartModuleHandler.ProcessVesselModule(Vessel vessel, double distanceFromSun, bool isInShadow, double timeDelta, ConfigNode moduleInstanceConfig, object partModuleConfig)
        {
            ProcessVesselModule(vessel, distanceFromSun, isInShadow, timeDelta, moduleInstanceConfig, (T)partModuleConfig);
        }

        object IInactivePartModuleHandler.LoadPartModuleConfig(ConfigNode node, string partName)
        {
            return LoadPartModuleConfig(node, partName);
        }
    }
}
