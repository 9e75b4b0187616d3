#region Using Directives

using System;
using System.Collections;
using System.Globalization;
using System.Threading;
using GARRILIX.Plcsim;
using Opc.Da;

#endregion

namespace GARRILIX.Plcsim.Example
{
	/// <summary>
	/// The OPC server's cache item, with the value to write, if any.
	/// </summary>
	class CacheItem : DeviceItemUpdater
	{
		public string m_name;
		public object m_value;

		public Quality Read(out object value)
		{
			Quality quality;
			OnUpdateCacheFromDevice(out quality, out value);
			return quality;
		}

		public void Write()
		{
			Quality quality;
			OnUpdateDeviceFromCache(out quality, m_value);
		}
	}

	/// <summary>
	/// Does the OPC server's part: a cache item and a PlcItem for each argument INSTANCE:PATH:TYPE[=VALUE],
	/// the Driver started with them, each VALUE written, and each item read back.
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			ArrayList itemList = new ArrayList();
			ArrayList cacheList = new ArrayList();
			foreach (string arg in args)
			{
				// Splits at the first '=' only, so a VALUE may itself contain '='.
				string[] pair = arg.Split(new char[] { '=' }, 2);
				string[] parts = pair[0].Split(':');
				// Needs a name that Type.GetType resolves, such as System.Int16.
				Type type = Type.GetType(parts[2]);
				CacheItem cache = new CacheItem();
				cache.m_name = parts[0] + ":" + parts[1];
				if (pair.Length > 1)
				{
					cache.m_value = Convert.ChangeType(pair[1], type, CultureInfo.InvariantCulture);
				}
				PlcItem item = new PlcItem(int.Parse(parts[0]), parts[1], type, cache.m_value, cache);
				if (!item.IsValid)
				{
					Console.WriteLine(arg + ": not valid");
					continue;
				}
				itemList.Add(item);
				cacheList.Add(cache);
			}

			Driver driver = new Driver();
			driver.Initialize(itemList, Configuration.MinUpdateRate, Configuration.MaxUpdateRate);

			object value;
			// Each range reports Bad_CommFailure until its first read, so this waits up to 100 ×
			// 100 ms = 10 s for all of them.
			for (int i = 0; i < 100; i++)
			{
				bool updated = true;
				foreach (CacheItem cache in cacheList)
				{
					updated &= !cache.Read(out value).Equals(Quality.Bad_CommFailure);
				}
				if (updated)
				{
					break;
				}
				Thread.Sleep(100);
			}

			foreach (CacheItem cache in cacheList)
			{
				if (cache.m_value != null)
				{
					cache.Write();
				}
			}
			// Writes go to the PLC, not the cache; two maximum update periods give polling time to
			// read the values back before they are printed.
			Thread.Sleep(2 * Configuration.MaxUpdateRate);

			foreach (CacheItem cache in cacheList)
			{
				Quality quality = cache.Read(out value);
				Console.WriteLine(cache.m_name + " = " + Convert.ToString(value, CultureInfo.InvariantCulture) + " (" + quality + ")");
			}
			driver.Dispose();
		}
	}
}
