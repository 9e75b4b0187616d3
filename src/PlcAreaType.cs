/*
 * Holds a single PLC area letter, I, Q, M or D, and compares areas by that letter.
 */
using System;

namespace GARRILIX.Plcsim
{
	public class PlcAreaType
	{
		public const char atInput   = 'I';
		public const char atOutput  = 'Q';
		public const char atMemory  = 'M';
		public const char atDataBlock = 'D';

		private char m_areaType;

		/// <summary>
		/// A default instance holds '\0', which equals none of the area letters.
		/// </summary>
		public PlcAreaType()
		{
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;
			if (!(obj is PlcAreaType))
				return false;
			return m_areaType == ((PlcAreaType)obj).m_areaType;
		}

		public bool Equals(char type)
		{
			return m_areaType == type;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode ();
		}

		public override string ToString()
		{
			return m_areaType.ToString();
		}

		/// <summary>
		/// Reads only the first character, upper-cased, so "mw10" gives M; other letters return
		/// null, and an empty string makes ToCharArray throw.
		/// </summary>
		static public PlcAreaType FromString(string s)
		{
			PlcAreaType t = new PlcAreaType();
			char[] areaChar = s.ToUpper().ToCharArray (0, 1);
			if (areaChar[0] == PlcAreaType.atInput
			    || areaChar[0] == PlcAreaType.atOutput
			    || areaChar[0] == PlcAreaType.atMemory
			    || areaChar[0] == PlcAreaType.atDataBlock)
			{
				t.m_areaType = areaChar[0];
				return t;
			}
			return null;
		}
	}
}
