/*
 * Wraps a resource manager that is handed in after construction and forwards label, description,
 * enum item, menu and print module lookups to it unchanged. Until SetResourceManager receives a
 * non-null manager, every lookup returns null, except GetPrintModuleReference, which returns an
 * empty string. Callers can check IsUsable first. Overloads without a scope argument pass the
 * scope "GLOBAL". The DTM module given to the constructor is only stored, and Release clears it.
 */
using ZenbeFen.BaseDefinitions;
using CyleNor;

namespace CyleNor
{
	/// <summary>
	/// Summary description for PacResource.
	/// </summary>
	public class PacResource : IPacResource, ICompResource
	{
		private CWBaseDTM                   _DTMModule = null;        //foreign 

		/// <summary>
		/// Null until SetResourceManager succeeds; every forwarding method checks it before calling
		/// through.
		/// </summary>
		private ICompResource               _CompResource = null;     //local reference
		
		public PacResource(CWBaseDTM DTMModule) : base()
		{
			_DTMModule = DTMModule;
		}
		
		/// <summary>
		/// Called by PacDTM object to release all owned resources.
		/// </summary>
		protected internal virtual void Release()
		{
			// Clears only the DTM module reference. The resource manager stays set, so IsUsable
			// and all lookups behave as they did before.
			_DTMModule = null;
		}

        /// <summary>
        /// Indicates whether the resource object is usable
        /// </summary>
        public bool IsUsable
        {
            get
            {
                // True exactly when a resource manager has been set.
                return (_CompResource == null) ? false : true;
            }
        }

		#region IPacResource
        /// <summary>
        /// A null argument is ignored and returns false, keeping any manager set earlier. A
        /// non-null one replaces the current manager and returns true, so a later call can swap
        /// managers.
        /// </summary>
        public bool SetResourceManager(ICompResource pCompResource)
        {
            bool bSuccess = false;

            if (pCompResource != null)
            {
                _CompResource = pCompResource;
                bSuccess = true;
            }

            return bSuccess;
        }
		#endregion IPacResource

		#region ICompResource
		#region GetResourceLabel

		/// <summary>
		/// Shorthand for the scoped overload with scope "GLOBAL": GetResourceLabel("X", ds) returns
		/// the same as GetResourceLabel("GLOBAL", "X", ds).
		/// </summary>
		public string GetResourceLabel( string strObjectName, DATASET dataset )
		{ 
			string strOut = null;

			if (_CompResource != null)
			{	
				strOut = _CompResource.GetResourceLabel( "GLOBAL", 
                                                         strObjectName, 
                                                         dataset );
			}
			
			return strOut;
		}

		/// <summary>
		/// Passes the caller's scope straight through; returns null while no manager is set.
		/// </summary>
		public string GetResourceLabel( string strScope, string strObjectName, DATASET dataset ) 
		{ 
			string strOut = null;

			if (_CompResource != null)
			{	
				strOut = _CompResource.GetResourceLabel( strScope,
                                                         strObjectName, 
                                                         dataset );
			}

			return strOut;
		}
		#endregion

		#region GetResourceDescription

		/// <summary>
		/// Uses the same "GLOBAL" default as the unscoped label lookup.
		/// </summary>
		public string GetResourceDescription( string strObjectName, DATASET dataset ) 
		{ 
			string strOut = null;

			if (_CompResource != null)
			{	
				strOut = _CompResource.GetResourceDescription( "GLOBAL",
                                                               strObjectName,
                                                               dataset );
			}

			return strOut;
		}

		public string GetResourceDescription( string strScope, string strObjectName, DATASET dataset ) 
		{ 
			string strOut = null;

			if (_CompResource != null)
			{	
				strOut = _CompResource.GetResourceDescription( strScope, 
                                                               strObjectName,
                                                               dataset );
			}

			return strOut;
		}
		#endregion

		#region GetResourceEnumItem
		
		/// <summary>
		/// Uses the same "GLOBAL" default; uiIndex is passed on unchanged to pick the item.
		/// </summary>
		public string GetResourceEnumItem( string strObjectName, uint uiIndex, DATASET dataset ) 
		{ 
			string strOut = null;

			if (_CompResource != null)
			{	
				strOut = _CompResource.GetResourceEnumItem( "GLOBAL",
                                                            strObjectName,
                                                            uiIndex,
                                                            dataset );
			}

			return strOut;
		}

		public string GetResourceEnumItem(string strScope, string strObjectName, uint uiIndex, DATASET dataset) 
		{ 
			string strOut = null;

			if (_CompResource != null)
			{	
				strOut = _CompResource.GetResourceEnumItem( strScope,
                                                            strObjectName,
                                                            uiIndex, 
                                                            dataset );
			}

			return strOut;
		}
		#endregion

		#region GetRootMenus

		/// <summary>
		/// Returns the manager's array as is, or null when there is no manager, so callers must
		/// handle null as well as an empty array.
		/// </summary>
		public string [] GetRootMenus( string strScope, DATASET dataset ) 
		{ 
			string[] strOut = null;

			if (_CompResource != null)
			{	
				strOut = _CompResource.GetRootMenus( strScope, 
                                                     dataset );
			}

			return strOut;
		}
		#endregion

		#region GetMenuElements
		/// <summary>
		/// Returns the manager's two-dimensional result as is, or null when no manager is set.
		/// </summary>
		public string [,] GetMenuElements( string strScope, string strMenuName, DATASET dataset ) 
		{ 
			string[,] strOut = null;

			if (_CompResource != null)
			{	
				strOut = _CompResource.GetMenuElements( strScope, 
                                                        strMenuName, 
                                                        dataset );
			}

			return strOut;
		}
		#endregion

		#region GetEnumItems

		/// <summary>
		/// Unlike the label, description and enum item lookups, this one has no scope argument and
		/// adds no "GLOBAL" default.
		/// </summary>
		public int[] GetEnumItems( string strObjectName, DATASET dataset )
		{
			int[] iaOut = null;

			if (_CompResource != null)
			{	
				iaOut = _CompResource.GetEnumItems( strObjectName,
                                                    dataset );
			}
			
			return iaOut;
		}
		#endregion

		#region GetPrintModuleReference
		/// <summary>
		/// Get the print module name for an object or function
		/// </summary>
		/// <param name="FunctionID"></param>
        /// <param name="dataset"></param>
		/// <returns>The print module name of the specified object or function</returns>
        public string GetPrintModuleReference(int FunctionID, DATASET dataset)
        {
            // Starts as an empty string, not null, so callers of this lookup get "" when no
            // manager is set, while the other lookups return null.
            string result = "";

            if (null != this._CompResource)
            {
                result = this._CompResource.GetPrintModuleReference(FunctionID, dataset);
            }

            return result;
        }
		#endregion

		#endregion ICompResource

	}
}
