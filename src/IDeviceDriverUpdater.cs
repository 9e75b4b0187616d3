/*
 * Declares two contracts: one moves an item value between a device and a cache, with each
 * direction reporting an OPC Quality, and one lets an item accept such an updater through
 * SubscribeUpdate.
 */
#region Using Directives
using Opc;
using Opc.Da;
#endregion

namespace GARRILIX.Plcsim
{
    #region IDeviceDriverUpdater Interface
    public interface IDeviceDriverUpdater
    {
        void UpdateCacheFromDevice(
            out Quality quality,
            out object  value);

        void UpdateDeviceFromCache(
            out Quality quality,
            object  value);
    }
    #endregion

    #region IDeviceItemUpdater Interface
    public interface IDeviceItemUpdater
    {
        void SubscribeUpdate(IDeviceDriverUpdater updater);
    }
    #endregion

}
