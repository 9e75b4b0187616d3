/*
 * Connects to the PLCSIM instance under a lock. The client and its two event handlers are created
 * once; if any step throws, m_prosim is cleared, so the next call builds a fresh client.
 */
using spscomcl;

namespace GARRILIX.Plcsim
{
	public partial class ProSim
	{
		private void ProSimConnect()
		{
			lock (this)
			{
				try
				{
					if (m_prosim == null)
					{
						m_prosim = new S7ProSimClass ();
						m_prosim.ConnectionError += m_prosim_ConnectionError;
						m_prosim.ScanModeChanged += m_prosim_ScanModeChanged;
					}
					m_prosimError = 0;
					m_prosim.ConnectExt (m_instanceNumber);
				}
				catch
				{
					m_prosim = null;
				}
			}
		}
	}
}
