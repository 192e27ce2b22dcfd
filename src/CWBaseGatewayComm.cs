/*
 * Gateway-side base that inherits all FDT channel handling from CWBaseCommFDTCommEvents unchanged.
 */
using ZenbeFen.Communication;
using ZenbeFen.Tracer;
using ZenbeFen.BaseDefinitions;
using ZenbeFen.JobManager;

using Jigfdt.Fdt100;


namespace CyleNor
{
	public abstract class CWBaseGatewayComm : CWBaseCommFDTCommEvents
	{
		#region ICommunication integration
		#endregion

		#region Constructor
		public CWBaseGatewayComm()
		{
		}
		#endregion
	}
}
