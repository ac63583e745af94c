/*
 * Caches, at construction, whether the inherited FindSystem reports the running system as
 * supported.
 */
namespace FwUpdaterCore
{
	internal class HpSystem : HpDictionary
	{
		private bool m_isSystemSupported;

		public HpSystem()
		{
			m_isSystemSupported = FindSystem();
		}
		public bool IsSupported
		{
			get { return m_isSystemSupported; }
		}
	}
}
