/*
 * Tracks the open function GUIs as pairs of function id and invoke id, filled by ComponentManager
 * after a provider opens or closes a module. Each change notifies the registered delegates with
 * the number of GUIs still open for that function. Loops and notifications work on copies taken
 * under the lock, so delegates and closes can change the lists meanwhile.
 */
using System.Collections;
using Jigfdt.Fdt100;
using ZenbeFen.BaseDefinitions;

namespace CyleNor
{
	/// <summary>
	/// Counts the function GUIs (ActiveX modules) that are open, tells its delegates of each one
	/// opened or closed, and closes them all on request.
	/// </summary>
	public class PacActiveX
	{
		private class OpenControl
		{
			public int FunctionId;
			public string InvokeId;
		}

		private CWBaseDTM _DTMModule;
		private IFdtContainer _FdtContainer;
		private ArrayList _OpenControls = new ArrayList();
		private ArrayList _Delegates = new ArrayList();

		public PacActiveX(CWBaseDTM DTMModule, IFdtContainer pContainer)
		{
			_DTMModule = DTMModule;
			_FdtContainer = pContainer;
		}

		public void Release()
		{
			lock (this)
			{
				_OpenControls.Clear();
				_Delegates.Clear();
			}
			_DTMModule = null;
			_FdtContainer = null;
		}

		public void AddDelegate(DelegateActiveXChange d)
		{
			lock (this) _Delegates.Add(d);
		}

		public void RemoveDelegate(DelegateActiveXChange d)
		{
			lock (this) _Delegates.Remove(d);
		}

		public int NumberOfOpenControls()
		{
			lock (this) return _OpenControls.Count;
		}

		/// <summary>True when an open GUI belongs to a function that is available online only.</summary>
		public bool IsOnlineDialogOpened
		{
			get
			{
				foreach (OpenControl control in OpenControls())
				{
					FunctionInfo.FunctionEntry entry = _DTMModule.Functions == null ? null : _DTMModule.Functions.GetFunctionEntry(control.FunctionId);
					// Online-only means enabled without the offline flag: Status 0x01 gives true,
					// 0x03 gives false.
					if (entry != null && (entry.Status & STATUS.FUNCTION_ENABLED) != 0 && (entry.Status & STATUS.FUNCTION_OFFLINE) == 0)
					{
						return true;
					}
				}
				return false;
			}
		}

		public void CloseAllActiveXControls()
		{
			foreach (OpenControl control in OpenControls())
			{
				// Goes through ComponentManager, so a provider may refuse. Each successful close
				// calls OnActiveXClosed, which shrinks the list the snapshot came from.
				_DTMModule.Components.CloseActiveXModule(control.FunctionId, control.InvokeId);
			}
		}

		internal void OnActiveXOpened(int functionId, string invokeId)
		{
			OpenControl control = new OpenControl();
			control.FunctionId = functionId;
			control.InvokeId = invokeId;
			lock (this) _OpenControls.Add(control);
			Notify(true, functionId, invokeId);
		}

		internal void OnActiveXClosed(int functionId, string invokeId)
		{
			lock (this)
			{
				foreach (OpenControl control in _OpenControls)
				{
					// Only the invoke id is compared, and only its first match is removed; the
					// break ends the loop before the ArrayList enumerator sees the change.
					if (control.InvokeId == invokeId)
					{
						_OpenControls.Remove(control);
						break;
					}
				}
			}
			Notify(false, functionId, invokeId);
		}

		private OpenControl[] OpenControls()
		{
			lock (this) return (OpenControl[])_OpenControls.ToArray(typeof(OpenControl));
		}

		private void Notify(bool bOpened, int functionId, string invokeId)
		{
			// Counted after the list change: with two GUIs of function 5 open, closing one reports
			// 1 and opening a third reports 3.
			int nInstances = 0;
			foreach (OpenControl control in OpenControls())
			{
				if (control.FunctionId == functionId)
				{
					nInstances++;
				}
			}
			ArrayList delegates;
			lock (this) delegates = new ArrayList(_Delegates);
			foreach (DelegateActiveXChange d in delegates)
			{
				d(bOpened, functionId, invokeId, nInstances);
			}
		}
	}
}
