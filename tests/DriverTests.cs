/*
 * Tests Driver against PLCSIM instances through one Plant fixture that xUnit shares across every
 * test in DriverTests. Plant writes known bytes into instances 1 to 3 over its own connection,
 * starts two drivers whose items report to CacheItem objects, and waits for sample items to turn
 * Good. Tests then read and write through CacheItem and compare the instance memory with
 * Plant.Get. Tests that start their own drivers use instances 6 and 7.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Threading;
using GARRILIX.Plcsim;
using Opc.Da;
using spscomcl;
using spsonag;
using Xunit;

namespace GARRILIX.Plcsim.Tests
{
	#region Plant

	/// <summary>
	/// The OPC server's cache item.
	/// </summary>
	public class CacheItem : DeviceItemUpdater
	{
		public object Read(out Quality quality)
		{
			object value;
			OnUpdateCacheFromDevice(out quality, out value);
			return value;
		}

		public Quality Write(object value)
		{
			Quality quality;
			OnUpdateDeviceFromCache(out quality, value);
			return quality;
		}

		/// <summary>
		/// Each access does a fresh read, so reading Value and then Quality makes two separate
		/// reads.
		/// </summary>
		public object Value
		{
			get
			{
				Quality quality;
				return Read(out quality);
			}
		}

		public Quality Quality
		{
			get
			{
				Quality quality;
				Read(out quality);
				return quality;
			}
		}
	}

	/// <summary>
	/// Drivers started with items "INSTANCE:PATH:TYPE" as the OPC server starts them, and a PLC program
	/// that sets and reads the memory of each PLCSIM instance through a second connection.
	/// </summary>
	public class Plant : IDisposable
	{
		/// <summary>
		/// Keyed by the full "INSTANCE:PATH:TYPE" string; starting the same key again replaces its
		/// cache item.
		/// </summary>
		private Hashtable m_items = new Hashtable();
		public Driver m_reads;
		public Driver m_faults;

		public Plant()
		{
			// Written to the flag area before any driver starts, so the first cycle already finds
			// them; the Read tests expect values decoded from these bytes.
			Set(1, 0, 0x02, 0x9C, 0x9C, 0x40, 0xFF, 0xFF, 0xFF, 0xFE, 0x40, 0x49, 0x0F, 0xDB, 0x24, 0x05, 0x06, 0x07, 0x08, 0x09, 0x12, 0x32);
			Set(2, 2, 0x04, 0xD2);
			Set(3, 16, 0x24, 0x13, 0x01);
			Set(3, 24, 0x41);
			m_reads = Start("1:M0.1:Boolean", "1:MB1:Byte", "1:MB1:SByte", "1:MW2:UInt16", "1:MW2:Int16", "1:MD4:UInt32", "1:MD4:Int32",
				"1:MD8:Single", "1:MB12:DateTime", "2:MW2:UInt16", "1:MB20:Byte", "1:DB1.DBW0:Int16");
			// Each area holds 1024 bytes, so 4:MW2000 fails on every cycle.
			m_faults = Start("3:M0.3:Boolean", "3:MB1:SByte", "3:MW2:UInt16", "3:MD4:Single", "3:MB8:DateTime", "3:MB16:DateTime",
				"3:MB24:Char", "3:MB25:Char", "4:MW2000:UInt16", "5:MW0:UInt16");
			// Instance 4 is left out because its item never turns Good. Until does not throw on
			// timeout, so the constructor still finishes.
			Until(() => this["1:M0.1:Boolean"].Quality == Quality.Good && this["2:MW2:UInt16"].Quality == Quality.Good
				&& this["3:M0.3:Boolean"].Quality == Quality.Good && this["5:MW0:UInt16"].Quality == Quality.Good);
		}

		public CacheItem this[string key]
		{
			get
			{
				return (CacheItem)m_items[key];
			}
		}

		/// <summary>
		/// The type comes from "System." plus TYPE, so TYPE must be a System type name such as
		/// UInt16. No initial value is given.
		/// </summary>
		public Driver Start(params string[] keys)
		{
			ArrayList itemList = new ArrayList();
			foreach (string key in keys)
			{
				string[] parts = key.Split(':');
				m_items[key] = new CacheItem();
				itemList.Add(new PlcItem(int.Parse(parts[0]), parts[1], Type.GetType("System." + parts[2]), null, this[key]));
			}
			Driver driver = new Driver();
			driver.Initialize(itemList, Configuration.MinUpdateRate, Configuration.MaxUpdateRate);
			return driver;
		}

		/// <summary>
		/// Polls every 100 ms for at most 200 tries, about 20 seconds. Callers must assert
		/// afterwards, because a timeout passes silently.
		/// </summary>
		public static void Until(Func<bool> condition)
		{
			for (int i = 0; i < 200 && !condition(); i++)
			{
				Thread.Sleep(100);
			}
		}

		/// <summary>
		/// Opens its own connection and writes one flag byte at a time. Connections to the same
		/// instance share memory, so the driver sees the change on a later cycle.
		/// </summary>
		public static void Set(int instance, int offset, params byte[] bytes)
		{
			S7ProSimClass plc = new S7ProSimClass();
			plc.ConnectExt(instance);
			for (int i = 0; i < bytes.Length; i++)
			{
				object data = bytes[i];
				plc.WriteFlagValue(offset + i, 0, ref data);
			}
		}

		public static byte[] Get(int instance, int offset, int count)
		{
			S7ProSimClass plc = new S7ProSimClass();
			plc.ConnectExt(instance);
			byte[] bytes = new byte[count];
			for (int i = 0; i < count; i++)
			{
				object data = null;
				plc.ReadFlagValue(offset + i, 0, PointDataTypeConstants.SPS_FW_BYTE, ref data);
				bytes[i] = (byte)data;
			}
			return bytes;
		}

		/// <summary>
		/// Runs once, after the last test of the class, and stops both fixture drivers.
		/// </summary>
		public void Dispose()
		{
			m_reads.Dispose();
			m_faults.Dispose();
		}
	}

	#endregion

	public class DriverTests : IClassFixture<Plant>
	{
		private Plant m_plant;

		public DriverTests(Plant plant)
		{
			m_plant = plant;
		}

		#region Item check

		/// <summary>
		/// Each row is checked twice: once with a cache item, as the row expects, and once with a
		/// null updater, which must be invalid. Only M paths on instances above 0 pass, and only
		/// when the width fits the type.
		/// </summary>
		[Theory]
		[InlineData(1, "M0.1", typeof(bool), true)]
		[InlineData(1, "MB2", typeof(byte), true)]
		[InlineData(1, "MB2", typeof(sbyte), true)]
		[InlineData(1, "MB2", typeof(char), true)]
		[InlineData(1, "MB2", typeof(DateTime), true)]
		[InlineData(1, "MW2", typeof(ushort), true)]
		[InlineData(1, "MW2", typeof(short), true)]
		[InlineData(1, "MD4", typeof(uint), true)]
		[InlineData(1, "MD4", typeof(int), true)]
		[InlineData(1, "MD4", typeof(float), true)]
		[InlineData(0, "MW2", typeof(ushort), false)]
		[InlineData(1, "IW2", typeof(ushort), false)]
		[InlineData(1, "QB0", typeof(byte), false)]
		[InlineData(1, "DB1.DBW0", typeof(short), false)]
		[InlineData(1, "W2", typeof(ushort), false)]
		[InlineData(1, "M0.1", typeof(byte), false)]
		[InlineData(1, "MB2", typeof(bool), false)]
		[InlineData(1, "MB2", typeof(ushort), false)]
		[InlineData(1, "MW2", typeof(int), false)]
		[InlineData(1, "MD4", typeof(short), false)]
		[InlineData(1, "MB2", typeof(byte[]), false)]
		public void ItemCheck_AcceptsFlagPathsWhoseWidthFitsTheType(int instance, string path, Type type, bool valid)
		{
			Assert.Equal(valid, new PlcItem(instance, path, type, new byte[2], new CacheItem()).IsValid);
			Assert.False(new PlcItem(instance, path, type, new byte[2], null).IsValid);
		}

		#endregion

		#region Start

		/// <summary>
		/// The DB item fails the item check, as the ItemCheck rows show. MB20 passes that check, so
		/// its configuration error comes from Start itself.
		/// </summary>
		[Fact]
		public void Start_SubscribesValidItemsUpToMaxItems()
		{
			Assert.True(m_plant["2:MW2:UInt16"].Subscribed);
			Assert.Equal(Quality.Bad_ConfigurationError, m_plant["1:MB20:Byte"].Quality);
			Assert.Equal(Quality.Bad_ConfigurationError, m_plant["1:DB1.DBW0:Int16"].Quality);
		}

		/// <summary>
		/// The range runs from MB1 to the last byte of MD8, which is byte 11. That gives offset 1
		/// and 11 bytes, with the unused bytes 2, 3, 6 and 7 inside the range.
		/// </summary>
		[Fact]
		public void Start_MergesItemsIntoOneRange()
		{
			PlcImage image = new PlcImage();
			image.AddItem(new PlcItem(1, "MW4", typeof(ushort), null, new CacheItem()));
			image.AddItem(new PlcItem(1, "MB1", typeof(byte), null, new CacheItem()));
			image.AddItem(new PlcItem(1, "MD8", typeof(int), null, new CacheItem()));
			PlcRange range = (PlcRange)Assert.Single(image.RangeList);
			Assert.Equal(1, range.ByteOffset);
			Assert.Equal(11, range.CacheArray.Length);
		}

		/// <summary>
		/// MW2 is the same path on both instances, but Set gave the instances different bytes, so
		/// the values differ only if each instance keeps its own memory.
		/// </summary>
		[Fact]
		public void Start_KeepsPlcsimInstancesApart()
		{
			Assert.Equal((ushort)40000, m_plant["1:MW2:UInt16"].Value);
			Assert.Equal((ushort)1234, m_plant["2:MW2:UInt16"].Value);
		}

		#endregion

		#region Cyclic update

		/// <summary>
		/// Bytes are stored most significant first, so 0x12 then 0x34 read as 0x1234 once a cycle
		/// picks them up.
		/// </summary>
		[Fact]
		public void CyclicUpdate_ReadsWhatThePlcSets()
		{
			CacheItem item = m_plant["5:MW0:UInt16"];
			Plant.Set(5, 0, 0x12, 0x34);
			Plant.Until(() => ((ushort)0x1234).Equals(item.Value));
			Quality quality;
			Assert.Equal((ushort)0x1234, item.Read(out quality));
			Assert.Equal(Quality.Good, quality);
		}

		/// <summary>
		/// Disconnecting the driver's client through reflection makes its reads fail. The item must
		/// first turn Bad, then turn Good again with 7, read from bytes 0 and 7.
		/// </summary>
		[Fact]
		public void CyclicUpdate_ReconnectsAfterAFailedRead()
		{
			CacheItem item = m_plant["5:MW0:UInt16"];
			ProSim sim = (ProSim)((ArrayList)Field(m_plant.m_faults, "m_plcList"))[2];
			((S7ProSimClass)Field(sim, "m_prosim")).Disconnect();
			Plant.Until(() => item.Quality == Quality.Bad);
			Assert.Equal(Quality.Bad, item.Quality);
			Plant.Set(5, 0, 0, 7);
			Plant.Until(() => item.Quality == Quality.Good && ((ushort)7).Equals(item.Value));
			Assert.Equal((ushort)7, item.Value);
		}

		/// <summary>
		/// The expected quality is Bad, not Bad_CommFailure.
		/// </summary>
		[Fact]
		public void CyclicUpdate_OutsideTheSimulatedMemoryIsBad()
		{
			CacheItem item = m_plant["4:MW2000:UInt16"];
			Plant.Until(() => item.Quality == Quality.Bad);
			Assert.Equal(Quality.Bad, item.Quality);
		}

		/// <summary>
		/// Reads a non-public instance field by name. A missing field makes GetField return null,
		/// and GetValue then throws.
		/// </summary>
		private static object Field(object owner, string name)
		{
			return owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
		}

		#endregion

		#region Read

		[Fact]
		public void Read_DecodesEachTypeFromPlcMemory()
		{
			Assert.Equal(true, Read("1:M0.1:Boolean"));
			Assert.Equal((byte)156, Read("1:MB1:Byte"));
			Assert.Equal((sbyte)-100, Read("1:MB1:SByte"));
			Assert.Equal((ushort)40000, Read("1:MW2:UInt16"));
			Assert.Equal((short)-25536, Read("1:MW2:Int16"));
			Assert.Equal(4294967294u, Read("1:MD4:UInt32"));
			Assert.Equal(-2, Read("1:MD4:Int32"));
			Assert.Equal(3.1415927f, Read("1:MD8:Single"));
			Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9, 123), Read("1:MB12:DateTime"));
			Assert.Equal('A', Read("3:MB24:Char"));
		}

		/// <summary>
		/// The bytes at MB16 are not a valid date. The value still comes back, as asserted, but
		/// with Uncertain quality.
		/// </summary>
		[Fact]
		public void Read_BytesThatAreNoDateAreUncertain()
		{
			Quality quality;
			Assert.Equal(new DateTime(1999, 11, 30), m_plant["3:MB16:DateTime"].Read(out quality));
			Assert.Equal(Quality.Uncertain, quality);
		}

		private object Read(string key)
		{
			Quality quality;
			object value = m_plant[key].Read(out quality);
			Assert.Equal(Quality.Good, quality);
			return value;
		}

		#endregion

		#region Write

		/// <summary>
		/// The whole 16-byte image is compared. Writing true to M0.3 sets mask 1 &lt;&lt; 3, so
		/// byte 0 becomes 0x08. Writing MB25 must leave MB24 as the constructor set it.
		/// </summary>
		[Fact]
		public void Write_EncodesEachTypeIntoPlcMemory()
		{
			Assert.Equal(Quality.Good, m_plant["3:M0.3:Boolean"].Write(true));
			m_plant["3:MB1:SByte"].Write((sbyte)-100);
			m_plant["3:MW2:UInt16"].Write((ushort)40000);
			m_plant["3:MD4:Single"].Write(3.1415927f);
			m_plant["3:MB8:DateTime"].Write(new DateTime(2024, 5, 6, 7, 8, 9));
			Assert.Equal(new byte[] { 0x08, 0x9C, 0x9C, 0x40, 0x40, 0x49, 0x0F, 0xDB, 0x24, 0x05, 0x06, 0x07, 0x08, 0x09, 0x00, 0x02 },
				Plant.Get(3, 0, 16));
			m_plant["3:MB25:Char"].Write('B');
			Assert.Equal(new byte[] { 0x41, 0x42 }, Plant.Get(3, 24, 2));
		}

		/// <summary>
		/// Instance 7 has never been written, so its area starts zeroed. A write made before the
		/// first update returns Bad_CommFailure, and the bytes stay 0 after the driver stops.
		/// </summary>
		[Fact]
		public void Write_BeforeTheFirstUpdateWritesNothing()
		{
			Driver driver = m_plant.Start("7:MW0:UInt16");
			CacheItem item = m_plant["7:MW0:UInt16"];
			Assert.Equal(Quality.Bad_CommFailure, item.Write((ushort)5));
			Assert.Equal(Quality.Bad_CommFailure, item.Quality);
			driver.Dispose();
			Assert.Equal(new byte[] { 0, 0 }, Plant.Get(7, 0, 2));
		}

		#endregion

		#region Stop

		/// <summary>
		/// After Dispose, the item keeps the value 1 even though the PLC now holds 2. The write of
		/// 3 never reaches memory, so the bytes read 0 and 2.
		/// </summary>
		[Fact]
		public void Stop_DisconnectsAndEndsPolling()
		{
			Plant.Set(6, 0, 0, 1);
			Driver driver = m_plant.Start("6:MW0:UInt16");
			CacheItem item = m_plant["6:MW0:UInt16"];
			Plant.Until(() => item.Quality == Quality.Good);
			driver.Dispose();
			Plant.Set(6, 0, 0, 2);
			Thread.Sleep(3 * Configuration.MaxUpdateRate);
			Assert.Equal((ushort)1, item.Value);
			item.Write((ushort)3);
			Assert.Equal(new byte[] { 0, 2 }, Plant.Get(6, 0, 2));
		}

		#endregion
	}
}
