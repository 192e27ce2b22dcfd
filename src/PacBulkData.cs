using Jigfdt.Fdt100;

namespace CyleNor
{
	/// <summary>
	/// Package for bulk data exchange with the frame; it keeps the DTM and the frame's container
	/// until it is released.
	/// </summary>
	public class PacBulkData
	{
		private CWBaseDTM _DTMModule;
		private IFdtContainer _FdtContainer;

		public PacBulkData(CWBaseDTM DTMModule, IFdtContainer pContainer)
		{
			_DTMModule = DTMModule;
			_FdtContainer = pContainer;
		}

		public void Release()
		{
			_DTMModule = null;
			_FdtContainer = null;
		}
	}
}
