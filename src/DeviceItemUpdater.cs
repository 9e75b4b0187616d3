namespace GARRILIX.Plcsim
{
	public abstract class DeviceItemUpdater : IDeviceItemUpdater
	{
		public delegate void UpdateDeviceFromCacheEventHandler ( out Opc.Da.Quality quality, object value );
		public delegate void UpdateCacheFromDeviceEventHandler ( out Opc.Da.Quality quality, out object value );

		private UpdateDeviceFromCacheEventHandler UpdateDeviceFromCacheEvent;
		private UpdateCacheFromDeviceEventHandler UpdateCacheFromDeviceEvent;
        public event UpdateDeviceFromCacheEventHandler UpdateDeviceFromCache
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { UpdateDeviceFromCacheEvent += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { UpdateDeviceFromCacheEvent -= value; }
        }

        public event UpdateCacheFromDeviceEventHandler UpdateCacheFromDevice
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { UpdateCacheFromDeviceEvent += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { UpdateCacheFromDeviceEvent -= value; }
        }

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

		public void SubscribeUpdate (IDeviceDriverUpdater updater)
		{
			UpdateDeviceFromCacheEvent += new UpdateDeviceFromCacheEventHandler (updater.UpdateDeviceFromCache);
			UpdateCacheFromDeviceEvent += new UpdateCacheFromDeviceEventHandler (updater.UpdateCacheFromDevice);
			m_subscribed = true;
		}

		protected void OnUpdateDeviceFromCache (out Opc.Da.Quality quality, object value)
		{
			quality = Opc.Da.Quality.Bad_ConfigurationError;
            if ( null != UpdateDeviceFromCacheEvent ) {
			    UpdateDeviceFromCacheEvent ( out quality, value );
            }
		}

		protected void OnUpdateCacheFromDevice (out Opc.Da.Quality quality, out object value)
		{
			quality = Opc.Da.Quality.Bad_ConfigurationError;
			value = null;
            if ( null != UpdateCacheFromDeviceEvent ) {
			    UpdateCacheFromDeviceEvent ( out quality, out value );
            }
		}
	}
}
