/*
 * Connects a cache-side item to a device driver: SubscribeUpdate hooks a driver's two update
 * methods to the events, and subclasses call the protected On methods to push a cache value to the
 * device or pull a device value into the cache. With no handler attached, both report
 * Bad_ConfigurationError.
 */
namespace GARRILIX.Plcsim
{
	public abstract class DeviceItemUpdater : IDeviceItemUpdater
	{
		public delegate void UpdateDeviceFromCacheEventHandler ( out Opc.Da.Quality quality, object value );
		public delegate void UpdateCacheFromDeviceEventHandler ( out Opc.Da.Quality quality, out object value );

		public event UpdateDeviceFromCacheEventHandler UpdateDeviceFromCache;
		public event UpdateCacheFromDeviceEventHandler UpdateCacheFromDevice;

		private bool m_subscribed;
		public bool Subscribed
		{
			get
			{
				return m_subscribed;
			}
		}

		protected DeviceItemUpdater()
		{
		}

		/// <summary>
		/// Each call adds another pair of handlers; with several attached, the caller gets the out
		/// values of the last one invoked.
		/// </summary>
		public void SubscribeUpdate (IDeviceDriverUpdater updater)
		{
			UpdateDeviceFromCache += new UpdateDeviceFromCacheEventHandler (updater.UpdateDeviceFromCache);
			UpdateCacheFromDevice += new UpdateCacheFromDeviceEventHandler (updater.UpdateCacheFromDevice);
			m_subscribed = true;
		}

		protected void OnUpdateDeviceFromCache (out Opc.Da.Quality quality, object value)
		{
			quality = Opc.Da.Quality.Bad_ConfigurationError;
            if ( null != UpdateDeviceFromCache ) {
			    UpdateDeviceFromCache ( out quality, value );
            }
		}

		protected void OnUpdateCacheFromDevice (out Opc.Da.Quality quality, out object value)
		{
			quality = Opc.Da.Quality.Bad_ConfigurationError;
			value = null;
            if ( null != UpdateCacheFromDevice ) {
			    UpdateCacheFromDevice ( out quality, out value );
            }
		}
	}
}
