/*
 * Splits items into PlcRanges and hands the ranges out in round-robin order: AddItem offers an
 * item to each range in turn and opens a new range when none accepts it, and RangeNext walks a
 * shared enumerator that wraps to the start.
 */
using System.Collections;
using Opc.Da;
using GARRILIX.Plcsim;

using spscomcl;
using spsonag;

namespace GARRILIX.Plcsim
{
	public class PlcImage
	{
		private ArrayList m_rangeList = new ArrayList();
		public ArrayList RangeList
		{
			get
			{
				return m_rangeList;
			}
		}

		public int ItemCount
		{
			get
			{
				int itemCount = 0;
				foreach (PlcRange range in m_rangeList)
				{
					itemCount += range.ItemCount;
				}
				return itemCount;
			}
		}

		IEnumerator m_enumerator;

		public PlcImage()
		{
			Reset();
		}

		public bool AddItem(PlcItem item)
		{
			foreach (PlcRange range in m_rangeList)
			{
				if (range.AddItem (item))
				{
					// Any change restarts the rotation at the first range.
					Reset ();
					return true;
				}
			}

			m_rangeList.Add (new PlcRange (item));
			Reset ();
			return true;
		}

		public bool RangeNext(out PlcRange range)
		{
			lock(this)
			{
				range = null;
				if ( m_enumerator.MoveNext() )
				{
					range = (PlcRange)m_enumerator.Current;
					return true;
				}
				// Past the end, wrap to the first range; false only when the list is empty.
				Reset ();
				if ( m_enumerator.MoveNext() )
				{
					range = (PlcRange)m_enumerator.Current;
					return true;
				}
			}
			return false;
		}

		public bool RangeCurrent(out PlcRange range)
		{
			range = null;
			try
			{
				range = (PlcRange)m_enumerator.Current;
				return true;
			}
			catch
			{
				return false;
			}
		}

		private void Reset ()
		{
			lock(this)
			{
				m_enumerator = m_rangeList.GetEnumerator();
			}
		}
	}
}
