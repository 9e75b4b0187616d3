/*
 * Owns the link to one simulated PLC instance and polls its ranges from a thread-pool loop. Every
 * read and write wrapper locks this object, refuses while m_prosimError is PS_E_POWEROFF, and on
 * any exception drops the COM object and sets that error. LifeBeat then disconnects and
 * reconnects, and OnUpdate reads one range per cycle once LifeBeat reports a live connection.
 */
using System;
using spsonag;
using spscomcl;
using Opc.Da;
using System.Runtime.InteropServices;
using System.Threading;

namespace GARRILIX.Plcsim
{
	public partial class ProSim : IDisposable
	{
		/// <summary>
		/// Error codes seen in m_prosim_ConnectionError; PS_E_POWEROFF also marks the connection as
		/// lost.
		/// </summary>
		const int PS_E_BADBYTENDX = unchecked((int)0x80040201);
		const int PS_E_BADBYTECOUNT = unchecked((int)0x80040202);
		const int PS_E_READFAILED = unchecked((int)0x80040203);
		const int PS_E_BADTYPE = unchecked((int)0x80040206);
		const int PS_E_NOTCONNECTED = unchecked((int)0x80040211);
		const int E_FAIL = unchecked((int)0x80004005);
		const int E_ACCESSDENIED = unchecked((int)0x80070005);
		const int PS_E_PLCNOTRUNNING = unchecked((int)0x8004020E);
		const int PS_E_POWEROFF = unchecked((int)0x80040212);
		
		bool m_disposing = false;

		bool m_isConnected = false;

		int m_prosimError = 0;
		private S7ProSimClass m_prosim = null;
		private PlcImage m_plcImage = null;
		/// <summary>
		/// Start at the configured limits; the constructor can only narrow them.
		/// </summary>
		int m_updateMin = Configuration.MinUpdateRate;
		int m_updateMax = Configuration.MaxUpdateRate;

		int m_instanceNumber = 0;

        public ProSim(PlcItem item, int min, int max)
		{
			m_instanceNumber = item.PlcInstance;

			m_plcImage = new PlcImage ();
			m_plcImage.AddItem (item);

			// With limits 100 to 1000 and arguments 50 and 500, the rates become 100 to 500.
			if ( min > m_updateMin )
			{
				m_updateMin = min;
			}
			if ( max < m_updateMax )
			{
				m_updateMax = max;
			}

			// The polling loop starts at once and runs until Dispose makes LifeBeat abort its
			// thread.
			ThreadPool.QueueUserWorkItem(new WaitCallback (OnUpdate));
		}

		public bool AddItem(PlcItem item)
		{
			if (item.PlcInstance != m_instanceNumber)
				return false;
			return m_plcImage.AddItem (item);
		}

		public bool ReadFlagValue (int byteIndex, int bitIndex, PointDataTypeConstants dataType, ref object pData)
		{
			lock (this)
			{
				if (m_prosimError == PS_E_POWEROFF)
				{
					return false;
				}

				// Clears any error left by an earlier ConnectionError event; a null m_prosim
				// throws and lands in the catch like any other failure.
				m_prosimError = 0;
				try
				{
					m_prosim.ReadFlagValue (byteIndex, bitIndex, dataType, ref pData);
				}
				catch
				{
					m_prosim = null;
					m_prosimError = PS_E_POWEROFF;
				}
				return (m_prosimError == 0);
			}
		}

		public bool WriteFlagValue (int byteIndex, int bitIndex, ref object pData)
		{
			lock (this)
			{
				if (m_prosimError == PS_E_POWEROFF)
				{
					return false;
				}

				m_prosimError = 0;
				try
				{
					m_prosim.WriteFlagValue (byteIndex, bitIndex, ref pData);
				}
				catch
				{
					m_prosim = null;
					m_prosimError = PS_E_POWEROFF;
				}
				return (m_prosimError == 0);
			}
		}

		public bool ReadDataBlockValue (int blockNum, int byteIndex, int bitIndex, PointDataTypeConstants dataType, ref object pData)
		{
			lock (this)
			{

				if (m_prosimError == PS_E_POWEROFF)
				{
					return false;
				}

				m_prosimError = 0;
				try
				{
					m_prosim.ReadDataBlockValue (blockNum, byteIndex, bitIndex, dataType, ref pData);
				}
				catch
				{
					m_prosim = null;
					m_prosimError = PS_E_POWEROFF;
				}
				return (m_prosimError == 0);
			}
		}

		public bool WriteDataBlockValue (int blockNum, int byteIndex, int bitIndex, ref object pData)
		{
			lock (this)
			{
				if (m_prosimError == PS_E_POWEROFF)
				{
					return false;
				}

				m_prosimError = 0;
				try
				{
					m_prosim.WriteDataBlockValue (blockNum, byteIndex, bitIndex, ref pData);
				}
				catch
				{
					m_prosim = null;
					m_prosimError = PS_E_POWEROFF;
				}
				return (m_prosimError == 0);
			}
		}

		public bool ReadOutputPoint (int byteIndex, int bitIndex, PointDataTypeConstants dataType, ref object pData)
		{
			lock (this)
			{
				if (m_prosimError == PS_E_POWEROFF)
				{
					return false;
				}

				m_prosimError = 0;
				try
				{
					m_prosim.ReadOutputPoint (byteIndex, bitIndex, dataType, ref pData);
				}
				catch
				{
					m_prosim = null;
					m_prosimError = PS_E_POWEROFF;
				}
				return (m_prosimError == 0);
			}
		}

		public void Dispose ()
		{
			lock (this)
			{
				// The polling thread sees this flag at its next LifeBeat and aborts.
				m_disposing = true;

				ProSimDisconnect ();
			}
		}

		private void m_prosim_ConnectionError(string ControlEngine, int Error)
		{
            if (m_prosimError == PS_E_POWEROFF)
			{
				return;
			}
			// These codes all count as a lost connection; while that state holds, later errors are
			// ignored.
			if ((Error == PS_E_PLCNOTRUNNING) || (Error == PS_E_NOTCONNECTED) || (Error == PS_E_POWEROFF) || (Error == E_FAIL) || (Error == E_ACCESSDENIED))
			{
				m_prosimError = PS_E_POWEROFF;
				return;
			}
			m_prosimError = Error;
		}

		private void m_prosim_ScanModeChanged(string NewState)
		{
      		m_isConnected = true;
		}

		/// <summary>
		/// On Dispose the COM object is released; otherwise it is kept and every range drops to
		/// Bad_CommFailure so items stop reporting old data.
		/// </summary>
		private void ProSimDisconnect()
		{
			lock (this)
			{
				try
				{
					m_prosim.Disconnect();
					if (m_disposing)
					{
						Marshal.FinalReleaseComObject (m_prosim);
						m_prosim = null;
					}
					else
					{
						foreach (PlcRange range in m_plcImage.RangeList)
						{
							range.Reset ();
						}
					}
				}
				catch
				{
					m_prosim = null;
				}
				m_isConnected = false;
			}
		}

		/// <summary>
		/// True only while connected with no power-off state. Disconnect and connect attempts each
		/// sleep 2 s while holding the lock, so reads and writes wait too.
		/// </summary>
		private bool LifeBeat()
		{
			lock (this)
			{
				if (m_disposing)
				{
					Thread.CurrentThread.Abort ();
					return false;
				}

				if (m_prosimError == PS_E_POWEROFF && m_isConnected)
				{
					ProSimDisconnect ();

					Thread.Sleep (2000);
					return false;
				}

				if (m_prosim == null || m_isConnected == false)
				{
					ProSimConnect ();
					Thread.Sleep (2000);
					return false;
				}

				return m_isConnected;
			}
		}

		private void OnUpdate(object stateInfo)
		{
			int pre = 0;
			while (true)
			{
				// Spreads one pass over all ranges across m_updateMax, floored at m_updateMin: a
				// max of 1000 with 4 ranges gives 250 ms per range.
				int period = m_updateMax / (m_plcImage.RangeList.Count > 0 ? m_plcImage.RangeList.Count : 1);
				if ( period < m_updateMin )
				{
					period = m_updateMin;
				}

				// pre holds the last cycle's work time, taken off the sleep to keep the period; if
				// the work took the whole period or more, the full period is slept.
				Thread.Sleep ( ( ( pre > 0 ) && ( pre < period ) ) ? ( period - pre ) : period );

		        pre = Environment.TickCount;

				if ( LifeBeat () )
				{
					PlcRange range;
					if (m_plcImage.RangeNext (out range))
					{
						// Locked so the read does not interleave with item writes through this
						// object.
						lock (this)
						{
							range.Read (this);
						}
					}
				}

				pre = Environment.TickCount - pre;
			}
		}
	}
}
