using ZenbeFen.BaseDefinitions;

namespace CyleNor
{
	/// <summary>
	/// Settings of a DTM and its communication module; a DTM changes them in its constructor.
	/// </summary>
	public class DTMConfiguration
	{
		public DTMConfiguration()
		{
			OnlineValidationState = true;
			ExportMode = EXPORT.EXPORT_ALWAYS;
			ReleaseTimeOut = 10000;
			TriggerGCOnShutDown = false;
			Container = GUI_CONTAINER.GUI_CONTAINER_V1;
			AuditTrailEnabled = false;
			DirectConnect = false;
			PerformTransactionsOnDisconnect = false;
		}

		/// <summary>A connecting module without parent goes online at once (else semi-online first).</summary>
		public bool OnlineValidationState { get; set; }

		/// <summary>EXPORT_NEVER: the frame is never asked to save the DTM's data.</summary>
		public EXPORT ExportMode { get; set; }

		/// <summary>[ms] how long a release may be retried before it is forced.</summary>
		public int ReleaseTimeOut { get; set; }

		public bool TriggerGCOnShutDown { get; set; }

		/// <summary>The GUI container of functions whose component names none.</summary>
		public GUI_CONTAINER Container { get; set; }

		/// <summary>Up- and downloads are recorded in an audit-trail transaction at the frame.</summary>
		public bool AuditTrailEnabled { get; set; }

		/// <summary>Connect as soon as the communication is set.</summary>
		public bool DirectConnect { get; set; }

		/// <summary>A disconnect waits until the queued transactions are done.</summary>
		public bool PerformTransactionsOnDisconnect { get; set; }
	}
}
