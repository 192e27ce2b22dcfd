/*
 * Defines the contracts between the framework's parts: browse callbacks, binary data access,
 * ActiveX module providers, byte-array persistence, resource lookup, component registration,
 * device naming, error logs, licensing and up/download completion, plus the KIND enum. Most
 * interfaces are marked ComVisible(false), which keeps them out of COM exposure whatever the
 * assembly default. ICompModuleProvider, ICompModuleProvider2, ILicense and
 * ITriggerUpDownloadHandler carry no such attribute. IDDBaiscDTMSupport has no access modifier and
 * so is internal to the assembly.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using ZenbeFen.BaseDefinitions;
using ZenbeFen.Tracer;
using DeviceDriverAccess;
using LicenseProviderInterop;
using SDKTYPELIBLib;

namespace CyleNor
{
    /// <summary>
    /// EnterMenu and ExitMenu take the same id, name and iLevel parameters. Variable values and
    /// units come through FoundVariable as plain strings, not typed values.
    /// </summary>
    [SuppressMessage("Microsoft.Interoperability", "CA1405:ComVisibleTypeBaseTypesShouldBeComVisible")]
    [ComVisible(false)]
    public interface IBrowseModuleEvents
    {
        void BeginBrowsing();
        void EndBrowsing();
        void FoundRootMenus(string[] strRootMenus);
        void EnterMenu(string strMenuId, string strMenuName, int iLevel);
        void ExitMenu(string strMenuId, string strMenuName, int iLevel);
        void FoundVariable(string strVarId, string strVarLabel, string strVarDescription, string strValue, string strUnit);
        void FoundMethod(string strMethodId, string strMethodLabel, string strMethodDescription);
    }

    /// <summary>
    /// Reads and writes an ICWBinaryObject's raw bytes on the object's behalf. IsLittleEndian is
    /// settable, so byte order is state held by the manager and is not passed with each call.
    /// </summary>
    [SuppressMessage("Microsoft.Interoperability", "CA1405:ComVisibleTypeBaseTypesShouldBeComVisible")]
    [ComVisible(false)]
    public interface ICWBinaryDataAccessMgr
    {
        byte[] ReadBinaryData(ICWBinaryObject pDataObject);
        void WriteBinaryData(ICWBinaryObject pDataObject, byte[] ByteArray);
        void WriteBinaryData(ICWBinaryObject pDataObject, byte[] ByteArray, bool bSetAvailable);

        bool IsLittleEndian
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Offers the same two write overloads as the manager, but on the object itself. IsNumeric has
    /// only a getter, so callers cannot change it.
    /// </summary>
    [SuppressMessage("Microsoft.Interoperability", "CA1405:ComVisibleTypeBaseTypesShouldBeComVisible")]
    [ComVisible(false)]
    public interface ICWBinaryObject
    {
        void WriteBinaryData(byte[] ByteArray);
        void WriteBinaryData(byte[] ByteArray, bool bSetAvailable);
        byte[] ReadBinaryData();

        bool IsNumeric
        {
            get;
        }
    }

    /// <summary>
    /// Functions are identified by an int functionId. StartActiveXModule takes an invokeId that
    /// CloseActiveXModule needs again, so callers must keep both ids to close a module.
    /// GetFunctions takes FunctionInfo by ref, so the implementation fills the caller's variable.
    /// </summary>
    [SuppressMessage("Microsoft.Interoperability", "CA1405:ComVisibleTypeBaseTypesShouldBeComVisible")]
    public interface ICompModuleProvider
    {
        void GetFunctions(ref FunctionInfo FuncInfo);

        void StartModule(string strModuleName,
            string strModuleProgID,
            string strInitString,
            long lFlags,
            ICWAsyncStatus pAsyncStatus);

        bool IsHandlingFunction(int functionId);

        string GetOuterProgID(int functionId);
        string GetOuterGuid(int functionId);
        string GetInnerProgID(int functionId);
        bool IsHandlingControl(object ctrlInner);
        bool StartActiveXModule(string strModuleProgId, int functionId, string invokeId, object ctrlInner);
        bool CloseActiveXModule(int functionId, string strInvokeId);
    }

    /// <summary>
    /// Does not extend ICompModuleProvider, so a caller has to test for it separately. It checks
    /// closability by invokeId alone.
    /// </summary>
    [SuppressMessage("Microsoft.Interoperability", "CA1405:ComVisibleTypeBaseTypesShouldBeComVisible")]
    public interface ICompModuleProvider2
    {
        bool CanCloseActiveXModule(string invokeId);
    }

    /// <summary>
    /// State is exchanged as an opaque byte array, so the format is entirely up to the implementer.
    /// </summary>
    [SuppressMessage("Microsoft.Interoperability", "CA1405:ComVisibleTypeBaseTypesShouldBeComVisible")]
    [ComVisible(false)]
    public interface ICompPersistency
    {
        byte[] GetPersistentData();
        void SetPersistentData(byte[] baData);
    }

    /// <summary>
    /// Every lookup takes a DATASET. GetMenuElements returns a two-dimensional string array rather
    /// than a list of objects.
    /// </summary>
    [SuppressMessage("Microsoft.Interoperability", "CA1405:ComVisibleTypeBaseTypesShouldBeComVisible")]
    [ComVisible(false)]
    public interface ICompResource
    {
        string GetResourceLabel(string strScope, string strObjectName, DATASET dataset);
        string GetResourceDescription(string strScope, string strObjectName, DATASET dataset);
        string GetResourceEnumItem(string strScope, string strObjectName, uint iIndex, DATASET dataset);

        string[] GetRootMenus(string strScope, DATASET dataset);
        string[,] GetMenuElements(string strScope, string strMenuName, DATASET dataset);

        int[] GetEnumItems(string strObjectName, DATASET dataset);

        string GetPrintModuleReference(int FunctionID, DATASET dataset);
    }

    /// <summary>
    /// InitializeComponent receives the DTM, communication and business-object modules and the
    /// tracer in one call. ReleaseComponent reports success as a bool.
    /// </summary>
    [SuppressMessage("Microsoft.Interoperability", "CA1405:ComVisibleTypeBaseTypesShouldBeComVisible")]
    [ComVisible(false)]
    public interface IComponent
    {
        void InitializeComponent(CWBaseDTM DTMModule,
                                                        CWBaseComm CommModule,
                                                        CWBaseBusinessObject BOModule,
                                                        CWTracer Tracer);
        bool ReleaseComponent();
    }

    /// <summary>
    /// Components are registered, fetched and removed by a string name.
    /// </summary>
    [SuppressMessage("Microsoft.Interoperability", "CA1405:ComVisibleTypeBaseTypesShouldBeComVisible")]
    [ComVisible(false)]
    public interface IComponentManager
    {
        void AddComponent(string strComponentName, IComponent pComponent);
        void RemoveComponent(string strComponentName);
        IComponent GetComponent(string strComponentName);
    }

    /// <summary>
    /// GenerateDeviceName returns a bool and hands back two strings through ref parameters.
    /// GenerateVendorName returns its result only through ref.
    /// </summary>
    interface IDDBaiscDTMSupport
    {
        bool GenerateDeviceName(IDeviceType pDeviceType,
                    ref string strDeviceName,
                    ref string strDeviceTypeInformation);

        void GenerateVendorName(IDeviceType pDeviceType,
                    ref string strVendorName);

        string getCorrectedDeviceTypeAssemblyName(string assemblyName);

        string getCorrectedDeviceTypePath(string assemblyPath);
    }

    /// <summary>
    /// ErrorLog is a non-generic ArrayList, so entries are untyped and callers must cast them.
    /// </summary>
    [SuppressMessage("Microsoft.Interoperability", "CA1405:ComVisibleTypeBaseTypesShouldBeComVisible")]
    [ComVisible(false)]
    public interface IErrorLogger
    {
        ArrayList ErrorLog
        {
            get;
        }
        void Clear();
    }

    /// <summary>
    /// All license flags are read-only. The second IsModuleLicensed overload also narrows the check
    /// to an enumModuleOperations value.
    /// </summary>
    public interface ILicense
    {
        bool IsLicensed { get; }
        bool TestLicense { get; }
        bool DefaultLicense { get; }
        bool OnlineLicense { get; }
        bool DemoLicense { get; }
        int EvaluationPeriod { get; }
        bool SaveAllowed { get; }
        bool PrintAllowed { get; }
        bool OnlineAllowed { get; }

        bool IsModuleLicensed(
            string strModuleProgId,
            string strModuleVersion);
        bool IsModuleLicensed(
            enumModuleOperations enModuleOperation,
            string strModuleProgId,
            string strModuleVersion);
    }

    /// <summary>
    /// Completion and cancel callbacks are keyed by invokeId. ErrorInformation is settable, so
    /// error text is passed separately from the bool result.
    /// </summary>
    public interface ITriggerUpDownloadHandler
    {
        //Methods
        void OnDownloadFinished(string invokeId, bool result);
        void OnUploadFinished(string invokeId, bool result);
        void OnUpDownloadCanceled(string invokeId);

        //Properties
        string ErrorInformation { get; set; }
    }

    /// <summary>
    /// With the explicit int base and no assigned values, LOCAL is 0, DYNAMIC is 1 and STATIC is 2.
    /// Reordering the members changes their numbers.
    /// </summary>
    public enum KIND : int
    {
        LOCAL,
        DYNAMIC,
        STATIC
    };
}
