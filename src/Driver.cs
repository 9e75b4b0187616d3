/*
 * Spreads valid items across simulated PLC objects. Initialize offers each item to the existing
 * ProSim instances in order, and creates a new one when none accepts it. Dispose releases them
 * all. A second Initialize call appends to the same list.
 */
#region Using Directives

using System;
using System.Collections;

#endregion

namespace GARRILIX.Plcsim
{
	/// <summary>
	/// Distributes the configured items over simulated PLC connections.
	/// </summary>
	public class Driver : IDisposable
	{
        #region Public Methods
        private ArrayList m_plcList = new ArrayList();

        public Driver()
        {

        }

        public void Initialize(
            ArrayList itemList,
            int min,
            int max)
        {
            int itemCount = 0;
            foreach(PlcItem item in itemList)
            {
                // Invalid items are skipped and not counted. After MaxItems valid items, the loop
                // still runs but ignores the rest, so with 12 valid items only the first 10 are
                // placed.
                if (item.IsValid && (itemCount < Configuration.MaxItems))
                {
                    itemCount++;
                    bool added = false;
                    foreach(ProSim sim in this.m_plcList)
                    {
                        if (sim.AddItem(item))
                        {
                            added = true;
                            break;
                        }
                    }
                    if (!added)
                    {
                        // min and max are used only here; they are passed to the new ProSim, which
                        // receives the item directly.
                        this.m_plcList.Add(new ProSim(item, min, max));
                    }
                }
            }
        }
        #endregion

        #region IDisposable Members
		public void Dispose()
		{
            foreach(ProSim sim in this.m_plcList)
            {
                sim.Dispose();
            }
		}
		#endregion
    }
}
