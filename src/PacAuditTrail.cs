using System.Threading;
using Jigfdt.Fdt100;
using ZenbeFen.Tracer;

namespace CyleNor
{
	/// <summary>
	/// Audit trail at the frame: a transaction groups the entries of the up- and downloads that
	/// run together. Entries are written to the frame by a helper thread; the transfers' finished
	/// events wait while entries are pending.
	/// </summary>
	public class PacAuditTrail
	{
		private CWBaseDTM _DTMModule;
		private IFdtAuditTrail _AuditTrail;
		private int _iPendingCount = 0;

		public PacAuditTrail(CWBaseDTM DTMModule, IFdtContainer pContainer)
		{
			_DTMModule = DTMModule;
			_AuditTrail = pContainer as IFdtAuditTrail;
		}

		/// <summary>Entries queued for the frame and not yet written.</summary>
		public int AuditTrailHelperPendingCount
		{
			get { return _iPendingCount; }
		}

		/// <summary>False when the frame keeps no audit trail or refuses the transaction.</summary>
		public bool AuditTrailStartTransaction()
		{
			bool bRetVal = false;
			if (_AuditTrail != null)
			{
				try
				{
					bRetVal = _AuditTrail.StartTransaction(_DTMModule.SystemTag);
				}
				catch (System.Exception ex)
				{
					_DTMModule.Tracer.Exception(TRACE_MODULE.CW_COMPONENT, "Audit trail transaction could not start", ex);
				}
			}
			return bRetVal;
		}

		public void AuditTrailEndTransaction()
		{
			if (_AuditTrail != null)
			{
				_AuditTrail.EndTransaction(_DTMModule.SystemTag);
			}
		}

		/// <summary>Queues an entry for the frame's audit trail.</summary>
		public void AuditTrailEntry(string strEntry)
		{
			if (_AuditTrail != null)
			{
				Interlocked.Increment(ref _iPendingCount);
				string systemTag = _DTMModule.SystemTag;
				ThreadPool.QueueUserWorkItem(delegate
				{
					try
					{
						_AuditTrail.AddEntry(systemTag, strEntry);
					}
					finally
					{
						Interlocked.Decrement(ref _iPendingCount);
					}
				});
			}
		}
	}
}
