/*
 * Device-side base that adds nothing to the FDT channel handling of CWBaseCommFDTCommEvents.
 */
using ZenbeFen.Communication;
using ZenbeFen.Tracer;
using ZenbeFen.BaseDefinitions;
using ZenbeFen.JobManager;

using Jigfdt.Fdt100;


namespace CyleNor
{
	public abstract class CWBaseDeviceComm : CWBaseCommFDTCommEvents
	{
		#region Constructor
		public CWBaseDeviceComm()
		{
		}
		#endregion

		#region protected
		#endregion

	}
}
