/*
 * Keeps named components in insertion order and routes the DTM's requests to them. A module
 * provider is found by asking each component in turn whether it handles a function id, and the
 * first match wins. Persistent components load and save their data under prefix-qualified keys.
 * Each loop works on a snapshot of the names taken under the lock, so component calls run outside
 * it and may add or remove components meanwhile. InitializeComponent must run before AddComponent,
 * because each added component is initialized with the stored modules and the DTM's tracer.
 */
using System;
using System.Collections;
using System.Resources;
using CWBASEINTERFACESLib;
using ZenbeFen.BaseDefinitions;
using ZenbeFen.Tracer;

namespace CyleNor
{
	/// <summary>
	/// Holds the DTM's components by name. It asks the module providers among them for their
	/// functions and for the GUI container of a function, keeps the persistent data of the
	/// persistent ones, and is the GUI connector through which a GUI container starts and closes a
	/// function's module.
	/// </summary>
	public class ComponentManager : IComponentManager, ICWGUIConnector, IErrorLogger
	{
		private CWBaseDTM _DTMModule;
		private CWBaseComm _CommModule;
		private CWBaseBusinessObject _BOModule;
		/// <summary>
		/// Names in the order they were first added; this order decides which provider wins in
		/// ProviderOf and the order of release, loading and saving.
		/// </summary>
		private ArrayList _Names = new ArrayList();
		private Hashtable _Components = new Hashtable();
		private ArrayList _ErrorLog;

		public ComponentManager()
		{
		}

		public void InitializeComponent(CWBaseDTM DTMModule, CWBaseComm CommModule, CWBaseBusinessObject BOModule)
		{
			_DTMModule = DTMModule;
			_CommModule = CommModule;
			_BOModule = BOModule;
		}

		#region IComponentManager
		public void AddComponent(string strComponentName, IComponent pComponent)
		{
			lock (this)
			{
				// A duplicate name keeps its first position in _Names; only the component stored
				// under it is replaced.
				if (!_Components.Contains(strComponentName))
				{
					_Names.Add(strComponentName);
				}
				_Components[strComponentName] = pComponent;
			}
			// Runs outside the lock, so the component's initialization may call back into the
			// manager.
			pComponent.InitializeComponent(_DTMModule, _CommModule, _BOModule, _DTMModule.Tracer);
		}

		public void RemoveComponent(string strComponentName)
		{
			IComponent component;
			lock (this)
			{
				component = (IComponent)_Components[strComponentName];
				_Components.Remove(strComponentName);
				_Names.Remove(strComponentName);
			}
			if (component != null)
			{
				component.ReleaseComponent();
			}
		}

		public IComponent GetComponent(string strComponentName)
		{
			lock (this) return (IComponent)_Components[strComponentName];
		}
		#endregion

		/// <summary>Releases every component; those that refuse stay, and false is returned.</summary>
		public bool Release()
		{
			bool bRetVal = true;
			foreach (string name in ComponentNames())
			{
				IComponent component = GetComponent(name);
				bool bReleased = false;
				// A throwing component counts as not released, the same as one that returns false:
				// it stays registered and gets an error-log entry.
				try
				{
					bReleased = component.ReleaseComponent();
				}
				catch (Exception ex)
				{
					_DTMModule.Tracer.Exception(TRACE_MODULE.CW_COMPONENT, "Releasing component " + name + " failed", ex);
				}
				if (bReleased)
				{
					lock (this)
					{
						_Components.Remove(name);
						_Names.Remove(name);
					}
				}
				else
				{
					((IErrorLogger)this).ErrorLog.Add("Component " + name + " could not be released.");
					bRetVal = false;
				}
			}
			return bRetVal;
		}

		public IErrorLogger IErrorLogger
		{
			get { return this; }
		}

		ArrayList IErrorLogger.ErrorLog
		{
			get
			{
				// Created on first access; Clear drops the list, and the next access starts a new
				// empty one.
				if (_ErrorLog == null)
				{
					_ErrorLog = new ArrayList();
				}
				return _ErrorLog;
			}
		}

		void IErrorLogger.Clear()
		{
			_ErrorLog = null;
		}

		public bool GetGUIContainerGuid(int functionId, ref string Guid)
		{
			ICompModuleProvider provider = ProviderOf(functionId);
			string strGuid = provider == null ? null : provider.GetOuterGuid(functionId);
			// False both when no provider handles the function and when the provider gives null or
			// an empty string; the ref argument is then left as passed in.
			if (string.IsNullOrEmpty(strGuid))
			{
				return false;
			}
			Guid = strGuid;
			return true;
		}

		public bool GetGUIContainerProgId(int functionId, ref string ProgId)
		{
			ICompModuleProvider provider = ProviderOf(functionId);
			string strProgId = provider == null ? null : provider.GetOuterProgID(functionId);
			if (string.IsNullOrEmpty(strProgId))
			{
				return false;
			}
			ProgId = strProgId;
			return true;
		}

		public void GetFunctions(ref FunctionInfo FuncInfo)
		{
			foreach (string name in ComponentNames())
			{
				ICompModuleProvider provider = GetComponent(name) as ICompModuleProvider;
				if (provider != null)
				{
					provider.GetFunctions(ref FuncInfo);
				}
			}
		}

		public void LoadPersistentData(string prefix, Hashtable dict)
		{
			foreach (string name in ComponentNames())
			{
				ICompPersistency persistency = GetComponent(name) as ICompPersistency;
				// Keys are prefix, dot, component name: prefix "DTM" and component "Comm" read the
				// entry "DTM.Comm". A component without an entry keeps its data.
				if (persistency != null && dict.Contains(prefix + "." + name))
				{
					persistency.SetPersistentData((byte[])dict[prefix + "." + name]);
				}
			}
		}

		public void SavePersistentData(string prefix, ResXResourceWriter resxml)
		{
			foreach (string name in ComponentNames())
			{
				ICompPersistency persistency = GetComponent(name) as ICompPersistency;
				if (persistency != null)
				{
					resxml.AddResource(prefix + "." + name, persistency.GetPersistentData());
				}
			}
		}

		#region ICWGUIConnector
		public bool StartActiveXModule(int functionId, string invokeId, object ctrlInner)
		{
			ICompModuleProvider provider = ProviderOf(functionId);
			// The provider gets its own inner ProgID for the function; OnActiveXOpened is reached
			// only when the provider reports success.
			if (provider == null || !provider.StartActiveXModule(provider.GetInnerProgID(functionId), functionId, invokeId, ctrlInner))
			{
				return false;
			}
			_DTMModule.ActiveX.OnActiveXOpened(functionId, invokeId);
			return true;
		}

		public bool CloseActiveXModule(int functionId, string invokeId)
		{
			ICompModuleProvider provider = ProviderOf(functionId);
			// Evaluated left to right: a provider implementing ICompModuleProvider2 can refuse
			// before CloseActiveXModule is called, and PacActiveX learns of the close only when it
			// succeeds.
			if (provider == null
				|| (provider is ICompModuleProvider2 && !((ICompModuleProvider2)provider).CanCloseActiveXModule(invokeId))
				|| !provider.CloseActiveXModule(functionId, invokeId))
			{
				return false;
			}
			_DTMModule.ActiveX.OnActiveXClosed(functionId, invokeId);
			return true;
		}
		#endregion

		private string[] ComponentNames()
		{
			lock (this) return (string[])_Names.ToArray(typeof(string));
		}

		/// <summary>The module provider among the components that handles the function, or null.</summary>
		private ICompModuleProvider ProviderOf(int functionId)
		{
			foreach (string name in ComponentNames())
			{
				ICompModuleProvider provider = GetComponent(name) as ICompModuleProvider;
				if (provider != null && provider.IsHandlingFunction(functionId))
				{
					return provider;
				}
			}
			return null;
		}
	}
}
