/*
 * Describes one typed value in a simulated PLC, checking its address string and converting between
 * the .NET type and the big-endian bytes cached by its parent PlcRange. The constructor stores
 * instance, type and array length, then runs ValidateItem; once a range accepts the item,
 * AddToRange links the parent and subscribes this object to the updater's events. Reads decode
 * from the range's cache, writes go straight to the range's ProSim, and both act only while the
 * range's quality is Good.
 */
using System;
using System.Text.RegularExpressions;
using Opc.Da;
using GARRILIX.Plcsim;

using spscomcl;
using spsonag;
using System.Runtime.InteropServices;

namespace GARRILIX.Plcsim
{
	public class PlcItem : IDeviceDriverUpdater
	{
		/// <summary>
		/// Stays false unless every ValidateItem check passes; the constructor swallows exceptions,
		/// so a failed cast or parse also leaves it false.
		/// </summary>
		private bool m_isValid = false;
		public bool IsValid
		{
			get
			{
				return m_isValid;
			}
		}

		private int m_plcInstance;

		private Type m_dataType = null;

		private PlcAreaType m_areaType;
		public PlcAreaType AreaType
		{
			get
			{
				return m_areaType;
			}
		}

		public int PlcInstance
		{
			get
			{
				return m_plcInstance;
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

		private int m_bitOffset;
		
		private int m_dataBlock;
		public int DataBlock
		{
			get
			{
				return m_dataBlock;
			}
		}

		private int m_arrayCount;
		
		/// <summary>
		/// Bytes the item takes in the range's cache, which sets how far a range grows: a
		/// 10-element byte[] gives 10, a DateTime 8, and any unlisted type 0.
		/// </summary>
		public int ByteLength
		{
			get
			{
				if ( m_dataType == typeof(bool) )
				{
					return 1;
				}
				else if ( m_dataType == typeof(byte) )
				{
					return 1;
				}
				else if ( m_dataType == typeof(sbyte) )
				{
					return 1;
				}
                else if (m_dataType == typeof(char))
                {
                    return 1;
                }
				else if ( m_dataType == typeof(ushort) )
				{
					return 2;
				}
				else if ( m_dataType == typeof(short) )
				{
					return 2;
				}
				else if ( m_dataType == typeof(uint) )
				{
					return 4;
				}
				else if ( m_dataType == typeof(int) )
				{
					return 4;
				}
				else if ( m_dataType == typeof(float) )
				{
					return 4;
				}
                else if (m_dataType == typeof(DateTime))
                {
                    return 8;
                }
				else if ( m_dataType == typeof(byte[]) )
				{
					return m_arrayCount;
				}
				else if ( m_dataType == typeof(sbyte[]) )
				{
					return m_arrayCount;
				}
				return 0;
			}
		}

		private PlcRange m_parentRange;
		private IDeviceItemUpdater m_updater;

		/// <summary>
		/// plcInstance must box an int or the cast throws; value only sizes array items.
		/// </summary>
		public PlcItem(object plcInstance, object plcPath, System.Type dataType, object value, IDeviceItemUpdater updater)
		{
			try
			{
				m_isValid = false;
				m_plcInstance = (int)plcInstance;
				if ( dataType == typeof(byte[]) )
				{
					m_arrayCount = ((byte[])value).Length;
				}
				if ( dataType == typeof(sbyte[]) )
				{
					m_arrayCount = ((sbyte[])value).Length;
				}
                m_dataType = dataType;
				m_updater = updater;
				ValidateItem(plcPath);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Must run before any read or write, since both dereference m_parentRange.
		/// </summary>
		public void AddToRange(PlcRange range)
		{
			m_parentRange = range;
			m_updater.SubscribeUpdate(this);
		}

		public void UpdateCacheFromDevice(out Opc.Da.Quality quality, out object value)
		{
			ReadValue(out quality, out value);
		}

		public void UpdateDeviceFromCache(out Opc.Da.Quality quality, object value)
		{
			// The quality is the range's last read quality, taken before the write is sent.
			quality = m_parentRange.Quality;
			WriteValue(value);
		}

		/// <summary>
		/// Leaves value null unless the range's last read was Good.
		/// </summary>
		unsafe private void ReadValue(out Opc.Da.Quality quality, out object value)
		{
			quality = m_parentRange.Quality;
			value = null;
			byte[] cacheArray = m_parentRange.CacheArray;
			int rangeOffset = m_parentRange.ByteOffset;

			if (quality.Equals (Opc.Da.Quality.Good))
			{
				Type t = m_dataType;
				// Position of the item inside the cache: a range starting at byte 10 and an item
				// at byte 14 give offset 4.
				int offset = m_byteOffset - rangeOffset;

				if (t == typeof(bool))
				{
                    value = ((cacheArray[offset] >> m_bitOffset & 1) > 0);
				}
				else if (t == typeof(byte))
				{
					value = cacheArray[offset];
				}
				else if (t == typeof(sbyte))
				{
					value = (sbyte)cacheArray[offset];
				}
				else if (t == typeof(char))
				{
					value = (char)cacheArray[offset];
				}
				else if (t == typeof(uint))
				{
					value = (uint)256*256*256*cacheArray[offset]
						+ (uint)256*256*cacheArray[offset+1]
						+ (uint)256*cacheArray[offset+2]
						+ (uint)cacheArray[offset+3];
				}
				else if (t == typeof(int))
				{
					// In the default unchecked context the sum wraps, giving two's-complement
					// values: FF FF FF FE gives -2.
					value = 256*256*256*cacheArray[offset]
						+ 256*256*cacheArray[offset+1]
						+ 256*cacheArray[offset+2]
						+ cacheArray[offset+3];
				}
				else if (t == typeof(ushort))
				{
					value = (ushort)(256*cacheArray[offset] + cacheArray[offset+1]);
				}
				else if (t == typeof(short))
				{
					// The cast wraps: FF FE is 65534 before the cast and -2 after it.
					value = (short)(256*cacheArray[offset] + cacheArray[offset+1]);
				}
				else if (t == typeof(float))
				{
					float f = 0;

					// The cache bytes go into f's memory in reverse order, turning big-endian PLC
					// order into a little-endian float layout.
					IntPtr pMem = new IntPtr(&f);
					Marshal.WriteByte(pMem, 0, cacheArray[offset+3]);
					Marshal.WriteByte(pMem, 1, cacheArray[offset+2]);
					Marshal.WriteByte(pMem, 2, cacheArray[offset+1]);
					Marshal.WriteByte(pMem, 3, cacheArray[offset]);

					value = f;
				}
				else if (t == typeof(DateTime))
				{
					// Each field is BCD, one decimal digit per nibble: 0x95 gives 95; years 90 to
					// 99 map to 19xx and lower ones to 20xx, so 0x07 gives 2007.
					int year = (cacheArray[offset] & 0xf) + ((cacheArray[offset] >> 4) & 0x0f) * 10;
					if (year >= 90)
						year += 1900;
					else
						year += 2000;
					int month = (cacheArray[offset+1] & 0xf) + ((cacheArray[offset+1] >> 4) & 0x0f) * 10;
					int day = (cacheArray[offset+2] & 0xf) + ((cacheArray[offset+2] >> 4) & 0x0f) * 10;
					int hour = (cacheArray[offset+3] & 0xf) + ((cacheArray[offset+3] >> 4) & 0x0f) * 10;
					int minute = (cacheArray[offset+4] & 0xf) + ((cacheArray[offset+4] >> 4) & 0x0f) * 10;
					int second = (cacheArray[offset+5] & 0xf) + ((cacheArray[offset+5] >> 4) & 0x0f) * 10;
					// Byte 6 holds hundreds and tens of milliseconds and the high nibble of byte 7
					// the units, so 0x12 then 0x30 gives 123; the low nibble of byte 7 is not
					// read.
					int millisecond = ((cacheArray[offset+7] >> 4) & 0xf) + (cacheArray[offset+6] & 0xf) * 10 + ((cacheArray[offset+6] >> 4) & 0xf) * 100;
					try
					{
						value = new DateTime(year, month, day, hour, minute, second, millisecond);
					}
					catch
					{
						// Digits that form no valid date, such as a zero month, give Uncertain
						// quality with a fixed fallback date.
						quality = Opc.Da.Quality.Uncertain;
						value = new DateTime(1999, 11, 30);
					}
				}
				else if (t == typeof(byte[]))
				{
					byte[] array = new byte[m_arrayCount];
					for (int j = 0; j < m_arrayCount; j++)
					{
						array[j] = cacheArray[offset + j];
					}
					value = array;
                }
				else if (t == typeof(sbyte[]))
				{
					sbyte[] array = new sbyte[m_arrayCount];
					for (int i = 0; i < m_arrayCount; i++)
					{
						array[i] = (sbyte)cacheArray[offset + i];
					}
					value = array;
				}
			}
		}

		/// <summary>
		/// Writes go to the simulator, not the cache, so readers see the new value only after the
		/// range's next Read; nothing is sent unless the range's quality is Good, and only memory
		/// and data-block areas are written.
		/// </summary>
		unsafe private void WriteValue(object value)
		{
			if (m_parentRange.Quality.Equals (Opc.Da.Quality.Good))
			{
                object result = null;

				Type t = m_dataType;
				if (t == typeof(DateTime))
				{
					DateTime date = (DateTime)value;

					// Packs the date as BCD into two ints: left gets year, month, day and hour at
					// byte indexes 3 down to 0 of its memory; right gets minute and second at 3
					// and 2 and the day of week at 0, with index 1 left zero.
					int left = 0;
					int right = 0;
					IntPtr p = new IntPtr(&left);
					int year = date.Year % 100;     
					Marshal.WriteByte (p, 3, (byte)(((year / 10 & 0x0f) << 4) + (year % 10 & 0x0f)));
					int month = date.Month;
					Marshal.WriteByte (p, 2, (byte)(((month / 10 & 0x0f) << 4) + (month % 10 & 0x0f)));
					int day = date.Day;
					Marshal.WriteByte (p, 1, (byte)(((day / 10 & 0x0f) << 4) + (day % 10 & 0x0f)));
					int hour = date.Hour;
					Marshal.WriteByte (p, 0, (byte)(((hour / 10 & 0x0f) << 4) + (hour % 10 & 0x0f)));
					p = new IntPtr(&right);
					int minute = date.Minute;
					Marshal.WriteByte (p, 3, (byte)(((minute / 10 & 0x0f) << 4) + (minute % 10 & 0x0f)));
					int second = date.Second;
					Marshal.WriteByte (p, 2, (byte)(((second / 10 & 0x0f) << 4) + (second % 10 & 0x0f)));
					// DayOfWeek counts Sunday as 0, so this gives Sunday 1 through Saturday 7.
					int dayOfWeek = (int)date.DayOfWeek + 1;
					Marshal.WriteByte (p, 0, (byte)(dayOfWeek % 10 & 0x0f));

					if (m_areaType.Equals (PlcAreaType.atMemory))
					{
						result = left;
						m_parentRange.ParentPlc.WriteFlagValue (m_byteOffset, 0, ref result);
						result = right;
						m_parentRange.ParentPlc.WriteFlagValue (m_byteOffset + 4, 0, ref result);
					}
					else if (m_areaType.Equals (PlcAreaType.atDataBlock))
					{
						result = left;
						m_parentRange.ParentPlc.WriteDataBlockValue (m_dataBlock, m_byteOffset, 0, ref result);
						result = right;
						m_parentRange.ParentPlc.WriteDataBlockValue (m_dataBlock, m_byteOffset + 4, 0, ref result);
					}
				}
				else if (!t.IsArray)
				{
					// These pass through unchanged; the branches below reinterpret the rest as the
					// same-size type the simulator takes, so sbyte -1 becomes byte 255 and ushort
					// 65535 becomes short -1.
					if (t == typeof(bool) || t == typeof(byte) || t == typeof(short) || t == typeof(int))
					{
						result = value;
					}
					else if (t == typeof(sbyte))
					{
						result = (byte)(sbyte)value;
					}
					else if (t == typeof(char))
					{
						result = (byte)(char)value;
					}
					else if (t == typeof(ushort))
					{
						result = (short)(ushort)value;
					}
					else if (t == typeof(uint))
					{
						result = (int)(uint)value;
					}
					else if (t == typeof(float))
					{
						// Sends the float's raw bit pattern as an int: 1.0f becomes 0x3F800000.
						float f = (float)value;

						IntPtr p = new IntPtr(&f);
						result = Marshal.ReadInt32 (p);
					}
					else
					{
						return;
					}

					if (m_areaType.Equals (PlcAreaType.atMemory))
					{
						m_parentRange.ParentPlc.WriteFlagValue (m_byteOffset, m_bitOffset, ref result);
					}
					else if (m_areaType.Equals (PlcAreaType.atDataBlock))
					{
						m_parentRange.ParentPlc.WriteDataBlockValue (m_dataBlock, m_byteOffset, m_bitOffset, ref result);
					}
				}
				else if (t == typeof(byte[]))
				{
					// One write per byte, at consecutive offsets from m_byteOffset.
					byte[] array = (byte[])value;
					for (int i = 0; i < array.Length; i++)
					{
						result = array[i];
						if (m_areaType.Equals (PlcAreaType.atMemory))
						{
							m_parentRange.ParentPlc.WriteFlagValue (m_byteOffset + i, 0, ref result);
						}
						else if (m_areaType.Equals (PlcAreaType.atDataBlock))
						{
							m_parentRange.ParentPlc.WriteDataBlockValue (m_dataBlock, m_byteOffset + i, 0, ref result);
						}
					}
				}
			}
		}

		/// <summary>
		/// s is the regex's size letter, empty for bit addresses: empty or X accepts bool, B
		/// accepts byte, sbyte, char and DateTime, W accepts ushort and short, D accepts uint, int
		/// and float; arrays and everything else are rejected.
		/// </summary>
		private bool ValidateDataType(Type type, string s)
		{
			if ( ( type == null ) || ( s == null ) )
			{
				return false;
			}
			if (s.Length == 0)
			{
				if ( type == typeof(bool) )
				{
					return true;
				}
			}
			else
			{
				char[] dataTypeChar = s.ToUpper().ToCharArray (0, 1);
				switch (dataTypeChar[0])
				{
					case 'X':
						if ( type == typeof(bool) )
						{
							return true;
						}
						break;
					case 'B':
                        if (type == typeof(byte) || type == typeof(sbyte) || type == typeof(char) || type == typeof(DateTime))
						{
							return true;
						}
						if ( type.IsArray )
						{
							if ( ( type == typeof(byte[]) ) || ( type == typeof(sbyte[]) ) )
							{
							return false;
						}
						}
						break;
					case 'W':
						if ( ( type == typeof(ushort) ) || ( type == typeof(short) ) )
						{
							return true;
						}
						break;
					case 'D':
						if ( ( type == typeof(uint) ) || ( type == typeof(int) ) || ( type == typeof(float) ) )
						{
							return true;
						}
						break;
				}
			}
			return false;
		}

		/// <summary>
		/// The item becomes valid only when the instance number, area, data type, byte offset, bit
		/// offset and data block all check out and an updater was given.
		/// </summary>
		private void ValidateItem(object plcPath)
		{
			bool isValidInstNumber = false;
			bool isValidAreaType = false;
			bool isValidDataType = false;
			bool isValidOffset = false;
			bool isValidBitOffset = false;
			bool isValidDataBlock = false;

			// A null or non-string path is parsed as an empty string, which the regex does not
			// match.
			string s = "";
			if ( ( plcPath != null ) && ( plcPath.GetType() == typeof (System.String) ) )
			{
				s = (string)plcPath;
			}
			
			Type dt = m_dataType;

			isValidInstNumber = (m_plcInstance >= 1);

			// Case-insensitive and anchored only at the start: a path beginning db<n> must go on
			// as DB<n>.DB{B|W|D}<byte> or DB<n>.DBX<byte>.<bit>; otherwise it is I, Q or M
			// followed by B, W or D and a byte, or by byte.bit. "MW10" gives area M, type W, byte
			// 10; "M3.5" gives byte 3, bit 5.
			Regex StrParse = new Regex (@"^(?(db(?<block>[0-9]+).)((?<area>d)b(?<block>[0-9]+).db(?([bwd])((?<type>[bwd])(?<byte>[0-9]+))|(x(?<byte>[0-9]+).(?<bit>[0-7]))))|((?<area>[iqm]{1})(?([bwd])((?<type>[bwd])(?<byte>[0-9]+))|((?<byte>[0-9]+).(?<bit>[0-7])))))",RegexOptions.IgnoreCase);
			Match matchPath = StrParse.Match (s);
			
			if (matchPath.Success)
			{
				if (matchPath.Groups["area"].Success)
				{
					m_areaType = PlcAreaType.FromString (matchPath.Groups["area"].Value);
					if (m_areaType != null)
					{
						// Only the memory area passes: I, Q and D addresses parse but leave the
						// item invalid.
						isValidAreaType = !((m_areaType.Equals (PlcAreaType.atDataBlock)) || (m_areaType.Equals (PlcAreaType.atInput)) || (m_areaType.Equals (PlcAreaType.atOutput)));
					}
					else
					{
						isValidAreaType = false;
					}
				}

				if (m_areaType.Equals (PlcAreaType.atDataBlock))
				{
					if (matchPath.Groups["block"].Success)
					{
						// Int16.Parse throws above 32767; the constructor's catch then leaves the
						// item invalid.
						m_dataBlock = Int16.Parse (matchPath.Groups["block"].Value);
						isValidDataBlock = true;
					}
				}
				else
				{
					isValidDataBlock = true;
				}

				// A bit address has no type group, so its empty value admits only bool.
				isValidDataType = ValidateDataType (dt, matchPath.Groups["type"].Value);

				if (matchPath.Groups["byte"].Success)
				{
					m_byteOffset = Int16.Parse (matchPath.Groups["byte"].Value);
					isValidOffset = true;
				}

				if ( dt == typeof(bool) )
				{
					if (matchPath.Groups["bit"].Success)
					{
						m_bitOffset = Int16.Parse (matchPath.Groups["bit"].Value);
						isValidBitOffset = true;
					}
				}
				else
				{
					isValidBitOffset = true;
				}
			}

			if ( ( isValidInstNumber == true ) && ( isValidAreaType == true ) && ( isValidDataType == true ) &&
				( isValidOffset == true ) && ( isValidBitOffset == true ) && ( isValidDataBlock == true ) && ( m_updater != null ) )
			{
				m_isValid = true;
			}
        }
    }
}
