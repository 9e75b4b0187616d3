/*
 * Caches one contiguous byte span of a single PLC area and data block that covers all its items.
 * Read fetches the span from ProSim in chunks of up to four bytes, stores them big-endian and sets
 * Quality; items decode from CacheArray and write through ParentPlc.
 */
using System;
using System.Collections;
using Opc.Da;
using GARRILIX.Plcsim;

using spscomcl;
using spsonag;

namespace GARRILIX.Plcsim
{
	public class PlcRange
	{
		private PlcAreaType m_areaType;
		public PlcAreaType AreaType
		{
			get
			{
				return m_areaType;
			}
		}

		private int m_byteOffset;
		public int ByteOffset
		{
			get
			{
				return m_byteOffset;
			}
		}

		private int m_byteLength;
		
		private int m_dataBlock;

		private byte[] m_cacheArray;
		public byte[] CacheArray
		{
			get
			{
				return m_cacheArray;
			}
		}

		private ProSim m_parentPlc;
		public ProSim ParentPlc
		{
			get
			{
				return m_parentPlc;
			}
		}

		/// <summary>
		/// Bad_CommFailure until a Read succeeds, and again after each Reset.
		/// </summary>
		private Opc.Da.Quality m_quality = Opc.Da.Quality.Bad_CommFailure;
		public Opc.Da.Quality Quality
		{
			get
			{
				return m_quality;
			}
		}

		private ArrayList m_itemList = new ArrayList();
		public int ItemCount
		{
			get
			{
				return m_itemList.Count;
			}
		}

		public PlcRange(PlcItem item)
		{
			m_itemList.Add (item);
			item.AddToRange (this);
			m_areaType = item.AreaType;
			m_byteOffset = item.ByteOffset;
			m_byteLength = item.ByteLength;
			m_dataBlock = item.DataBlock;

			m_cacheArray = new byte [m_byteLength];

			Reset ();
		}

		/// <summary>
		/// Accepts any item of the same area, and for data blocks the same block number; the span
		/// grows to cover the item even across a gap, so a range at 10 of length 2 plus a 4-byte
		/// item at 20 becomes offset 10, length 14.
		/// </summary>
		public bool AddItem(PlcItem item)
		{
			if (item.AreaType.Equals (m_areaType) == false)
				return false;

			if (item.AreaType.Equals (PlcAreaType.atDataBlock))
				if (item.DataBlock != m_dataBlock)
					return false;

			int previousStart = m_byteOffset;
			m_byteOffset = (m_byteOffset < item.ByteOffset)? m_byteOffset: item.ByteOffset;
			// If the start moved down, the old end is kept by adding the shift: start 10 length 2
			// plus an item at 6 gives start 6, length 6.
			m_byteLength += previousStart - m_byteOffset;

			int currentEnd = m_byteOffset + m_byteLength;
			int itemEnd = item.ByteOffset + item.ByteLength;
			currentEnd = (currentEnd < itemEnd)? itemEnd: currentEnd;
			m_byteLength += currentEnd - (m_byteOffset + m_byteLength);
			
			m_itemList.Add (item);
			item.AddToRange (this);

			// The new cache is zeroed and quality reset, so nothing decodes from it before the
			// next Read.
			m_cacheArray = new byte [m_byteLength];

			Reset ();

			return true;
		}

		public void Reset()
		{
			m_quality = Opc.Da.Quality.Bad_CommFailure;
		}
        
        public void Read(ProSim plc)
        {
			bool qualityGood = true;
			object result = null;
            PointDataTypeConstants type = PointDataTypeConstants.SPS_FW_BYTE;

			int remainLength = m_byteLength;
			int bufferOffset = 0;
			while (remainLength > 0)
			{
				// Chunks are 4 bytes while at least 4 remain, and a remainder of 3 is read as 2
				// then 1: length 7 reads 4, 2, 1.
				int localLength = (remainLength >= 4)? 4: (remainLength == 3)? 2: remainLength;
				if (localLength == 1)
				{
					type = PointDataTypeConstants.SPS_FW_BYTE;
				}
				else if (localLength == 2)
				{
					type = PointDataTypeConstants.SPS_FW_WORD;
				}
				else if (localLength == 4)
				{
					type = PointDataTypeConstants.SPS_FW_DWORD;
				}

				if (m_areaType.Equals (PlcAreaType.atMemory))
				{
					if (plc.ReadFlagValue (m_byteOffset + bufferOffset, 0, type, ref result) == false)
					{
						qualityGood = false;
						break;
					}
				}
                else if (m_areaType.Equals (PlcAreaType.atDataBlock))
				{
					if (plc.ReadDataBlockValue (m_dataBlock, m_byteOffset + bufferOffset, 0, type, ref result) == false)
					{
						qualityGood = false;
						break;
					}
				}
                else if (m_areaType.Equals (PlcAreaType.atOutput))
				{
					if (plc.ReadOutputPoint (m_byteOffset + bufferOffset, 0, type, ref result) == false)
					{
						qualityGood = false;
						break;
					}
				}

				// A null result marks the read Bad but the loop still moves on.
				if ( UpdateCache(bufferOffset, localLength, result) == false )
				{
					qualityGood = false;
				}
				bufferOffset += localLength;
				remainLength -= localLength;
			}

			if ( qualityGood )
			{
				m_quality = Opc.Da.Quality.Good;
			}
			else
			{
				m_quality = Opc.Da.Quality.Bad;
			}

			// ParentPlc is null after a failed read; items check for Good quality before using it.
			m_parentPlc = qualityGood ? plc : null;
        }

		/// <summary>
		/// Stores result big-endian, so the word 0x1234 becomes 12 34. Length 1 expects a boxed
		/// byte, 2 a boxed short and 4 a boxed int; any other boxed type makes the unboxing cast
		/// throw.
		/// </summary>
		private bool UpdateCache(int offset, int length, object result)
		{
			if ( null == result )
			{
				return false;
			}
			if (length == 1)
			{
				// Byte
				m_cacheArray[offset] = (byte)result;
			}
			else if (length == 2)
			{
				// Word

				ushort word = (ushort)(short)result;
				m_cacheArray[offset+1] = (byte)((word) - (word / 256 * 256));
				word /= 256;
				m_cacheArray[offset] = (byte)((word) - (word / 256 * 256));
			}
			else if (length == 4)
			{
				// DWord
				uint dword = (uint)(int)result;
				m_cacheArray[offset+3] = (byte)((dword) - (dword / 256 * 256));
				dword /= 256;
				m_cacheArray[offset+2] = (byte)((dword) - (dword / 256 * 256));
				dword /= 256;
				m_cacheArray[offset+1] = (byte)((dword) - (dword / 256 * 256));
				dword /= 256;
				m_cacheArray[offset] = (byte)((dword) - (dword / 256 * 256));
			}
			return true;
		}
	}
}
