/*
 * Builds a device DTM from three parts: a business object with the variables Range and Unit, a
 * comm module that turns those variables into read and write transactions, and a GUI component
 * that offers functions and tracks its open windows. The constructor hands the comm module and
 * business object to the base and adds the GUI under "Gui". The comm module builds upload and
 * download queues from the dataset's variable names when it is asked for them. It feeds read
 * responses back into the dataset with SetValue, and keeps the serial number read during
 * validation.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Xml;
using CyleNor;
using Jigfdt.Fdt100;
using SDKTYPELIBLib;
using ZenbeFen.BaseDefinitions;
using ZenbeFen.Communication;

namespace Example
{
	/// <summary>A device DTM for a simple transmitter with two parameters.</summary>
	public class SampleDeviceDtm : CWDeviceDTM
	{
		/// <summary>
		/// Used both as the init document for InitNew and as the device type reported by
		/// GetInformation. Its GENERIC bus category matches SampleComm's protocol id.
		/// </summary>
		public const string DeviceType =
			"<?xml version=\"1.0\"?><FDT xmlns=\"x-schema:DTMInitSchema.xml\" xmlns:fdt=\"x-schema:FDTDataTypesSchema.xml\">" +
			"<fdt:DtmDeviceType><fdt:VersionInformation name=\"Sample Transmitter\" vendor=\"Example Vendor\" version=\"1.0\" date=\"2026-01-01\"/>" +
			"<fdt:BusCategories><fdt:BusCategory busCategory=\"GENERIC\"><fdt:CommunicationTypeEntry communicationType=\"required\"/></fdt:BusCategory></fdt:BusCategories>" +
			"</fdt:DtmDeviceType></FDT>";

		public SampleDeviceDtm()
		{
			InitializeComponents(new SampleComm(), new SampleBusinessObject());
			Components.AddComponent("Gui", new SampleGuiComponent());
		}

		protected override void HandleIDtmInformation_GetInformation(ref InformationInfo DtmInfo)
		{
			DtmInfo.Initialize("Sample DTM", "Example Vendor", DTMACCESS.DTMACC_READ_WRITE, DTMVersion, new DateTime(2026, 1, 1));
			DtmInfo.AddDeviceType(new DeviceTypeInfo(DeviceType));
		}

		protected override bool CalculateParameters(ref ParameterInfo ParameterInfo)
		{
			ParameterInfo.Vendor = "Example Vendor";
			ParameterInfo.Version = DTMVersion;
			ParameterInfo.Date = new DateTime(2026, 1, 1);
			ParameterInfo.Description = "Sample transmitter";
			// 1033 and 1031 are the Windows locale ids for US English and German, the two
			// languages of the user function labels below.
			ParameterInfo.AddSupportedLanguage(1033);
			ParameterInfo.AddSupportedLanguage(1031);
			return true;
		}

		/// <summary>
		/// Reports every function call as finished successfully at once, whatever its id.
		/// </summary>
		protected override bool HandleIDtm_InvokeFunctionRequest(string invokeId, long functionId, string functionCall)
		{
			Events.OnInvokedFunctionFinished(invokeId, true);
			return true;
		}
	}

	public class SampleBusinessObject : CWBaseBusinessObject
	{
		public override void InitializeDataSet(string deviceName)
		{
			base.InitializeDataSet(deviceName);
			// The order of AddVariable calls is the order of VariableNames, and so the order of
			// upload and download transactions. Until parameters are set or uploaded, a fresh
			// dataset holds 100 and bar.
			AddVariable("Range", "100");
			AddVariable("Unit", "bar");
		}
	}

	/// <summary>
	/// Speaks to the parent communication: reads the device's serial number to validate a new
	/// connection, reads the dataset's variables for an upload and writes them for a download.
	/// </summary>
	public class SampleComm : CWBaseDeviceComm
	{
		/// <summary>
		/// Set only by a response naming Serial; null until validation has been answered.
		/// </summary>
		public string ValidatedSerial;

		protected override string ProtocolId
		{
			get { return "GENERIC"; }
		}

		/// <summary>
		/// Validation is a block of a single read; the callback is left as passed in.
		/// </summary>
		public override bool GetValidationTransactions(ref TransactionQueue TValidation, ref ITransactionCallback TCallback)
		{
			TValidation.Enqueue(Request("read=\"Serial\""));
			return true;
		}

		/// <summary>
		/// One read per variable, with names taken when the transfer starts. With Range and Unit,
		/// that is two reads: the manager reports 50% progress after the first and ends the block
		/// after the second.
		/// </summary>
		public override void GetUploadTransactions(string strInvokeId, ref TransactionQueue TUpload, ref ITransactionCallback TCallback)
		{
			foreach (string name in DTMModule.BOModule.VariableNames)
			{
				TUpload.Enqueue(Request("read=\"" + name + "\""));
			}
		}

		public override void GetDownloadTransactions(string strInvokeId, ref TransactionQueue TDownload, ref ITransactionCallback TCallback)
		{
			foreach (string name in DTMModule.BOModule.VariableNames)
			{
				// The value is escaped, so a value containing quotes or angle brackets still
				// yields a well-formed request.
				TDownload.Enqueue(Request("write=\"" + name + "\" value=\"" + BaseFunctions.EscapeForXMLAttributeValue(DTMModule.BOModule.GetValue(name)) + "\""));
			}
		}

		/// <summary>
		/// Uses the first TransactionResponse element. A Serial response always fills
		/// ValidatedSerial. Other responses change the dataset only when they answer a read:
		/// Request puts a space before the command, so a read request contains " read=".
		/// Acknowledged writes are therefore never written back. SetValue's refusal while the
		/// dataset is locked is ignored here.
		/// </summary>
		public override void OnTransactionResponse(BaseTransactionInfo TInfo)
		{
			XmlDocument response = new XmlDocument();
			response.LoadXml(TInfo.FieldbusFrameResponse);
			XmlElement value = (XmlElement)response.GetElementsByTagName("TransactionResponse")[0];
			if (value.GetAttribute("name") == "Serial")
			{
				ValidatedSerial = value.GetAttribute("value");
			}
			else if (TInfo.FieldbusFrameRequest.Contains(" read="))
			{
				DTMModule.BOModule.SetValue(value.GetAttribute("name"), value.GetAttribute("value"));
			}
		}

		private BaseTransactionInfo Request(string command)
		{
			// The communication reference is read at each call, so requests built after
			// SetCommunication carry the current one.
			return new BaseTransactionInfo("<FDT><TransactionRequest communicationReference=\"" + CommunicationReference + "\" " + command + "/></FDT>", null);
		}
	}

	/// <summary>The settings window of the sample DTM (its GUI module).</summary>
	[ProgId("Example.SettingsGui")]
	public class SettingsGui
	{
	}

	/// <summary>
	/// Offers the DTM's functions: a standard online-parameterize function, a settings window, a
	/// separator and a diagnosis group; it starts and closes their GUI modules.
	/// </summary>
	public class SampleGuiComponent : IComponent, ICompModuleProvider
	{
		public const int ParameterizeId = 1;
		public const int SettingsId = 2;
		/// <summary>
		/// Offered under the Diagnosis group, but IsHandlingFunction returns false for it.
		/// </summary>
		public const int DiagnosisId = 3;
		private const string GuiProgId = "Example.SettingsGui";

		/// <summary>
		/// Maps invoke id to the control of each open GUI module; synchronised so different threads
		/// can open and close modules.
		/// </summary>
		public readonly Hashtable OpenModules = Hashtable.Synchronized(new Hashtable());

		public void InitializeComponent(CWBaseDTM DTMModule, CWBaseComm CommModule, CWBaseBusinessObject BOModule, ZenbeFen.Tracer.CWTracer Tracer)
		{
		}

		public bool ReleaseComponent()
		{
			// The component agrees to release only when no GUI module is open.
			return OpenModules.Count == 0;
		}

		public void GetFunctions(ref FunctionInfo FuncInfo)
		{
			FunctionInfo standard = FuncInfo.CreateFunctionGroup(APPLIDS.Appl_OnlineParameterize, "", "Parameterize", STATUS.FUNCTION_ENABLED);
			standard.AddStandardFunction(APPLIDS.Appl_OnlineParameterize, "Parameterize", "Online parameterization", ParameterizeId, STATUS.FUNCTION_ENABLED, GuiProgId, "", DATASET.DATASET_ACTIVE);
			FuncInfo.AddUserFunction("en|Settings|de|Einstellungen", "Settings", "", SettingsId, STATUS.FUNCTION_ENABLED | STATUS.FUNCTION_OFFLINE, FEATURE.FEATURE_SHOW_NON_MODAL | FEATURE.FEATURE_PRINTABLE_CONFIGUREABLE, GuiProgId, "", DATASET.DATASET_ACTIVE);
			FuncInfo.AddSeparator();
			FunctionInfo diagnosis = FuncInfo.CreateFunctionGroup("Diagnosis", "", "Diagnosis", STATUS.FUNCTION_ENABLED | STATUS.FUNCTION_OFFLINE);
			diagnosis.AddUserFunction("en|Device state|de|Gerätezustand", "DeviceState", "", DiagnosisId, STATUS.FUNCTION_ENABLED, FEATURE.FEATURE_SHOW_MODAL, GuiProgId, "", DATASET.DATASET_ACTIVE);
		}

		public void StartModule(string strModuleName, string strModuleProgID, string strInitString, long lFlags, ICWAsyncStatus pAsyncStatus)
		{
			throw new NotSupportedException("The sample DTM has no modules outside its functions.");
		}

		public bool IsHandlingFunction(int functionId)
		{
			return functionId == ParameterizeId || functionId == SettingsId;
		}

		public string GetOuterProgID(int functionId)
		{
			return null;
		}

		public string GetOuterGuid(int functionId)
		{
			return null;
		}

		public string GetInnerProgID(int functionId)
		{
			// Every function id gets the same inner ProgId, the one SettingsGui is registered
			// under.
			return GuiProgId;
		}

		public bool IsHandlingControl(object ctrlInner)
		{
			// A control counts as handled only while it is stored as a value under some open
			// invoke id.
			return OpenModules.ContainsValue(ctrlInner);
		}

		public bool StartActiveXModule(string strModuleProgId, int functionId, string invokeId, object ctrlInner)
		{
			// A reused invoke id replaces the control stored for it.
			OpenModules[invokeId] = ctrlInner;
			return true;
		}

		public bool CloseActiveXModule(int functionId, string strInvokeId)
		{
			// Returns whether the module was open. Closing an unknown invoke id removes nothing
			// and returns false.
			bool bOpen = OpenModules.Contains(strInvokeId);
			OpenModules.Remove(strInvokeId);
			return bOpen;
		}
	}
}
