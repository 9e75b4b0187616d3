// Stand-in for Siemens S7-PLCSIM's S7ProSim interface (spscomcl, spsonag): PLCSIM is a device simulator,
// a Windows program. It simulates the memory of one PLC per instance number, shared by every connection
// to that instance: flag area, output area and data blocks of a fixed size, most significant byte first.
// A call that is not connected, or outside that memory, raises ConnectionError and throws, as PLCSIM does.
using System;
using System.Collections;
using System.Runtime.InteropServices;
using spsonag;

namespace spsonag
{
	public enum PointDataTypeConstants
	{
		SPS_FW_BYTE = 1,
		SPS_FW_WORD = 2,
		SPS_FW_DWORD = 4
	}

	public delegate void ConnectionErrorEventHandler(string ControlEngine, int Error);
	public delegate void ScanModeChangedEventHandler(string NewState);
}

namespace spscomcl
{
	public class S7ProSimClass
	{
		const int PS_E_BADBYTENDX = unchecked((int)0x80040201);
		const int PS_E_BADTYPE = unchecked((int)0x80040206);
		const int PS_E_NOTCONNECTED = unchecked((int)0x80040211);
		const int MemorySize = 1024;

		// instance number -> the PLC's areas ("M", "Q", "DB<n>") -> its bytes
		static Hashtable s_plcs = new Hashtable();

		private Hashtable m_plc = null;

		public event ConnectionErrorEventHandler ConnectionError;
		public event ScanModeChangedEventHandler ScanModeChanged;

		public void ConnectExt(int instanceNumber)
		{
			lock (s_plcs)
			{
				if (s_plcs[instanceNumber] == null)
				{
					s_plcs[instanceNumber] = new Hashtable();
				}
				m_plc = (Hashtable)s_plcs[instanceNumber];
			}
			if (ScanModeChanged != null)
			{
				ScanModeChanged("RUN");
			}
		}

		public void Disconnect()
		{
			m_plc = null;
		}

		public void ReadFlagValue(int byteIndex, int bitIndex, PointDataTypeConstants dataType, ref object pData)
		{
			pData = Read("M", byteIndex, (int)dataType);
		}

		public void WriteFlagValue(int byteIndex, int bitIndex, ref object pData)
		{
			Write("M", byteIndex, bitIndex, pData);
		}

		public void ReadDataBlockValue(int blockNum, int byteIndex, int bitIndex, PointDataTypeConstants dataType, ref object pData)
		{
			pData = Read("DB" + blockNum, byteIndex, (int)dataType);
		}

		public void WriteDataBlockValue(int blockNum, int byteIndex, int bitIndex, ref object pData)
		{
			Write("DB" + blockNum, byteIndex, bitIndex, pData);
		}

		public void ReadOutputPoint(int byteIndex, int bitIndex, PointDataTypeConstants dataType, ref object pData)
		{
			pData = Read("Q", byteIndex, (int)dataType);
		}

		private object Read(string area, int byteIndex, int length)
		{
			byte[] memory = Memory(area, byteIndex, length);
			int value = 0;
			lock (memory)
			{
				for (int i = 0; i < length; i++)
				{
					value = (value << 8) | memory[byteIndex + i];
				}
			}
			if (length == 1)
			{
				return (byte)value;
			}
			if (length == 2)
			{
				return (short)value;
			}
			if (length == 4)
			{
				return value;
			}
			return Fail(PS_E_BADTYPE);
		}

		private void Write(string area, int byteIndex, int bitIndex, object pData)
		{
			int length = (pData is bool || pData is byte) ? 1 : (pData is short) ? 2 : (pData is int) ? 4 : 0;
			if (length == 0)
			{
				Fail(PS_E_BADTYPE);
			}
			byte[] memory = Memory(area, byteIndex, length);
			lock (memory)
			{
				if (pData is bool)
				{
					int mask = 1 << bitIndex;
					memory[byteIndex] = (byte)((bool)pData ? memory[byteIndex] | mask : memory[byteIndex] & ~mask);
					return;
				}
				int value = Convert.ToInt32(pData);
				for (int i = length - 1; i >= 0; i--, value >>= 8)
				{
					memory[byteIndex + i] = (byte)value;
				}
			}
		}

		private byte[] Memory(string area, int byteIndex, int length)
		{
			Hashtable plc = m_plc;
			if (plc == null)
			{
				Fail(PS_E_NOTCONNECTED);
			}
			if (byteIndex < 0 || byteIndex + length > MemorySize)
			{
				Fail(PS_E_BADBYTENDX);
			}
			lock (plc)
			{
				if (plc[area] == null)
				{
					plc[area] = new byte[MemorySize];
				}
				return (byte[])plc[area];
			}
		}

		private object Fail(int error)
		{
			if (ConnectionError != null)
			{
				ConnectionError("PLCSIM", error);
			}
			throw new COMException("S7ProSim error", error);
		}
	}
}
