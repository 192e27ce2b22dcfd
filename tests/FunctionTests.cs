/*
 * Tests how a DTM publishes its functions as XML and acts on function calls: the function list and
 * its groups, relabelling after a language change, the choice of GUI container, counting of open
 * GUIs, invocation, licensing and documentation. Call builds a function-call document for an id,
 * and OperationState is an engineering-phase state document that GetFunctions is given. Results
 * are read back through XmlSeeker with XPath using the x, fdt and appId prefixes. RecordingDtm,
 * BareDtm and OuterContainerComponent each override one hook, so that a test can see the invoked
 * id, get an empty function list or supply its own container.
 */
using System.Xml;
using CyleNor;
using Example;
using FdtHost;
using Xunit;
using ZenbeFen.BaseDefinitions;

namespace CyleNor.Tests
{
	public class FunctionTests
	{
		internal const string OperationState = "<?xml version=\"1.0\"?><FDT xmlns=\"x-schema:DTMOperationStateSchema.xml\"><OperationState operationPhase=\"engineering\"/></FDT>";

		internal static string Call(int functionId)
		{
			// The id goes into the func:functionId attribute, which is what the DTM reads to find
			// the function.
			return "<?xml version=\"1.0\"?><FDT xmlns=\"x-schema:DTMFunctionCallSchema.xml\" xmlns:func=\"x-schema:DTMFunctionsSchema.xml\"><FDTFunctionCall func:functionId=\"" + functionId + "\"/></FDT>";
		}

		private static XmlSeeker Functions(CWBaseDTM dtm)
		{
			return new XmlSeeker(dtm.GetFunctions(OperationState));
		}

		[Fact]
		public void GetFunctionsListsTheComponentsFunctions()
		{
			XmlSeeker functions = Functions(Host.ParametrisedDtm(new FdtFrame()));
			// The sample DTM offers standard function 1 (disabled), GUI function 2 "Settings"
			// (enabled) and function 3 in a "Diagnosis" group. Exactly three ids are present.
			Assert.Equal("fdtOnlineParameterize", functions.SelectSingleNode("//x:StandardFunction[@functionId='1']/appId:ApplicationId/@applicationId").Value);
			XmlNode settings = functions.SelectSingleNode("//x:Functions/x:Function[@functionId='2']");
			Assert.Equal("Settings", settings.Attributes["label"].Value);
			Assert.Equal("1", settings.Attributes["hasGUI"].Value);
			Assert.Equal("1", functions.SelectSingleNode("//x:Function[@functionId='2']/x:Status/@enabled").Value);
			Assert.Equal("0", functions.SelectSingleNode("//x:StandardFunction[@functionId='1']/x:Status/@enabled").Value);
			Assert.Equal("Diagnosis", functions.SelectSingleNode("//x:Functions[x:Function/@functionId='3']/@fdt:name").Value);
			Assert.Equal("Diagnosis", functions.SelectSingleNode("//x:Functions[x:Function/@functionId='3']/@label").Value);
			Assert.Equal(3, functions.SelectNodes("//*[@functionId]").Count);
			Assert.Equal("0", settings.Attributes["resizable"].Value);

			// a function in a child group is removed from its group; a variable size is resizable
			FunctionInfo tree = new FunctionInfo(Host.ParametrisedDtm(new FdtFrame()));
			FunctionInfo group = tree.CreateFunctionGroup("Group", "", "Group", STATUS.FUNCTION_OFFLINE);
			group.AddUserFunction("Sized", "Sized", "", 7, STATUS.FUNCTION_OFFLINE, FEATURE.FEATURE_SHOW_NON_MODAL | FEATURE.FEATURE_SIZE_VARIABLE, "Example.SettingsGui", "", DATASET.DATASET_ACTIVE);
			group.AddUserFunction("Gone", "Gone", "", 8, STATUS.FUNCTION_OFFLINE, FEATURE.FEATURE_SHOW_NON_MODAL, "Example.SettingsGui", "", DATASET.DATASET_ACTIVE);
			// RemoveFunction on the root also finds a function inside a child group.
			Assert.True(tree.RemoveFunction(8));
			XmlSeeker nested = new XmlSeeker(tree.GetFunctionInfo());
			Assert.Null(nested.SelectSingleNode("//x:Function[@functionId='8']"));
			// FEATURE_SIZE_VARIABLE is what turns resizable to "1"; Settings without it shows "0".
			Assert.Equal("1", nested.SelectSingleNode("//x:Function[@functionId='7']/@resizable").Value);
		}

		[Fact]
		public void GetFunctionsGivesTheEmptyDocumentForNoFunctionsAndAMalformedOperationState()
		{
			// Both a state document without an OperationState and a DTM that adds no functions
			// give this same empty Functions element.
			string empty = "<Functions label=\"Functions\" fdt:name=\"\" help=\"\"/>";
			Assert.Contains(empty, Host.ParametrisedDtm(new FdtFrame()).GetFunctions("<FDT><Nothing/></FDT>"));
			Assert.Contains(empty, Host.ParametrisedDtm(new FdtFrame(), new BareDtm()).GetFunctions(OperationState));
		}

		[Fact]
		public void SetLanguageRelabelsTheFunctionsAndTellsTheFrame()
		{
			FdtFrame frame = new FdtFrame();
			SampleDeviceDtm dtm = Host.ParametrisedDtm(frame);
			// The list is built first so that SetLanguage has labels to change.
			dtm.GetFunctions(OperationState);
			FunctionInfo tree = new FunctionInfo(dtm);
			FunctionInfo inner = tree.CreateFunctionGroup("Outer", "", "Outer", STATUS.FUNCTION_OFFLINE).CreateFunctionGroup("Inner", "", "Inner", STATUS.FUNCTION_OFFLINE);
			// The label alternates language code and text, so German picks "Tief". The next label
			// has only an English entry and contains "&", which must still come out as well-formed
			// XML.
			inner.AddUserFunction("en|Deep|de|Tief", "Deep", "", 7, STATUS.FUNCTION_OFFLINE, FEATURE.FEATURE_SHOW_MODAL, "Example.SettingsGui", "", DATASET.DATASET_ACTIVE);
			inner.AddUserFunction("en|Tom & Jerry", "English", "", 8, STATUS.FUNCTION_OFFLINE, FEATURE.FEATURE_SHOW_MODAL, "Example.SettingsGui", "", DATASET.DATASET_ACTIVE);
			frame.ClearEvents();
			// 1031 is the Windows locale id for German. The DTM relabels its list, including
			// groups nested two deep, and tells the frame that its functions changed.
			Assert.True(dtm.SetLanguage(1031));
			Assert.Contains("OnFunctionChanged(Device1)", frame.Events);
			Assert.Equal("Einstellungen", Functions(dtm).SelectSingleNode("//x:Function[@functionId='2']/@label").Value);
			// groups at any depth are relabelled; an English-only label stays well-formed
			XmlSeeker nested = new XmlSeeker(tree.GetFunctionInfo());
			Assert.Equal("Tief", nested.SelectSingleNode("//x:Function[@functionId='7']/@label").Value);
			Assert.Equal("Tom & Jerry", nested.SelectSingleNode("//x:Function[@functionId='8']/@label").Value);

			frame.ClearEvents();
			// An unsupported language returns false, sends no event and leaves the German labels
			// in place.
			Assert.False(dtm.SetLanguage(1036));
			Assert.Empty(frame.Events);
			Assert.Equal("Einstellungen", Functions(dtm).SelectSingleNode("//x:Function[@functionId='2']/@label").Value);
		}

		[Fact]
		public void GuiContainerComesFromTheHandlingComponentElseFromTheConfiguration()
		{
			SampleDeviceDtm dtm = Host.ParametrisedDtm(new FdtFrame());
			dtm.Components.AddComponent("Outer", new OuterContainerComponent());
			// Recalculating is needed for the added component's function to appear.
			dtm.RecalculateFunctions(false);
			Assert.Equal("CWBaseDTMGuiContainer.CWGuiContainer", dtm.GetActiveXProgId(Call(SampleGuiComponent.SettingsId)));
			// Settings uses the default GUI container's ProgId and GUID. The outer component's
			// function uses the ProgId it supplies, and Diagnosis (no GUI) and the unknown id 99
			// give "".
			Assert.Equal("D6DA26C0-F84A-4FCF-8BCC-D8B9163A4629", dtm.GetActiveXGuid(Call(SampleGuiComponent.SettingsId)));
			Assert.Equal("Test.OuterContainer", dtm.GetActiveXProgId(Call(OuterContainerComponent.FunctionId)));
			Assert.Equal("", dtm.GetActiveXProgId(Call(SampleGuiComponent.DiagnosisId)));
			Assert.Equal("", dtm.GetActiveXGuid(Call(99)));
			// Switching the configured container changes the ProgId given for functions without
			// their own.
			dtm.Configuration.Container = GUI_CONTAINER.GUI_CONTAINER_V7;
			Assert.Equal("CWGUICONTAINER.GUIContainer7", dtm.GetActiveXProgId(Call(SampleGuiComponent.SettingsId)));
		}

		[Fact]
		public void OpeningAndClosingAGuiIsCountedAndRecalculatesTheFunctions()
		{
			FdtFrame frame = new FdtFrame();
			SampleDeviceDtm dtm = Host.ParametrisedDtm(frame);
			dtm.GetFunctions(OperationState);
			frame.ClearEvents();
			// While a GUI is open, its function shows hasGUI "0" and no ProgId, so the same GUI
			// cannot be opened a second time. Closing it restores hasGUI "1".
			Assert.True(frame.OpenGui(dtm, SampleGuiComponent.SettingsId, "gui-1"));
			Assert.Equal(1, dtm.ActiveX.NumberOfOpenControls());
			Assert.Contains("OnFunctionChanged(Device1)", frame.Events);
			Assert.Equal("0", Functions(dtm).SelectSingleNode("//x:Function[@functionId='2']/@hasGUI").Value);
			Assert.Equal("", dtm.GetActiveXProgId(Call(SampleGuiComponent.SettingsId)));

			Assert.False(frame.OpenGui(dtm, 99, "gui-2"));
			Assert.True(frame.CloseGui(dtm, SampleGuiComponent.SettingsId, "gui-1"));
			Assert.Equal(0, dtm.ActiveX.NumberOfOpenControls());
			Assert.Equal("1", Functions(dtm).SelectSingleNode("//x:Function[@functionId='2']/@hasGUI").Value);
		}

		[Fact]
		public void InvokeFunctionRequestRunsTheHandlerWithTheFunctionId()
		{
			FdtFrame frame = new FdtFrame();
			RecordingDtm dtm = Host.ParametrisedDtm(frame, new RecordingDtm());
			dtm.GetFunctions(OperationState);
			// The handler receives the id taken from the call document, and the frame is told that
			// the call finished.
			Assert.True(dtm.InvokeFunctionRequest("call-1", Call(SampleGuiComponent.DiagnosisId)));
			Assert.Equal(SampleGuiComponent.DiagnosisId, dtm.InvokedFunction);
			Assert.True(frame.WaitFor("OnInvokedFunctionFinished(call-1,True)", 5000));
		}

		[Fact]
		public void AFunctionThatIsNotLicensedFinishesWithoutRunning()
		{
			FdtFrame frame = new FdtFrame();
			RecordingDtm dtm = new RecordingDtm();
			// The licence names another module, so the handler never runs (InvokedFunction stays
			// -1), yet the frame still gets a finished event with True.
			dtm.License = new HandedLicense { IsLicensed = true, SaveAllowed = true, PrintAllowed = true, OnlineAllowed = true, LicensedModule = "other" };
			Host.ParametrisedDtm(frame, dtm);
			dtm.GetFunctions(OperationState);
			dtm.InvokeFunctionRequest("call-2", Call(SampleGuiComponent.SettingsId));
			Assert.True(frame.WaitFor("OnInvokedFunctionFinished(call-2,True)", 5000));
			Assert.Equal(-1, dtm.InvokedFunction);
		}

		[Fact]
		public void GetDocumentationListsTheDatasetUnlessPrintingIsNotLicensed()
		{
			SampleDeviceDtm dtm = Host.ParametrisedDtm(new FdtFrame());
			XmlSeeker doc = new XmlSeeker(dtm.GetDocumentation(Call(2)));
			Assert.Equal("Sample Transmitter", doc.SelectSingleNode("//x:FDT/fdt:VersionInformation/@name").Value);
			Assert.Equal("Example Vendor", doc.SelectSingleNode("//x:FDT/fdt:VersionInformation/@vendor").Value);
			// The documentation shows the dataset's Range of "100", not the "400" held in the
			// simulated device's memory.
			Assert.Equal("100", doc.SelectSingleNode("//x:DocumentVariables/fdt:DtmVariable[@name='Range']/@value").Value);

			// Without print permission, the document only carries a refusal title and no
			// variables.
			dtm.License = new HandedLicense { IsLicensed = true, PrintAllowed = false };
			doc = new XmlSeeker(dtm.GetDocumentation(Call(2)));
			Assert.Equal("No valid licence for printing", doc.SelectSingleNode("//x:FDT/@title").Value);
			Assert.Null(doc.SelectSingleNode("//fdt:DtmVariable"));
		}

		[Fact]
		public void PrivateDialogEnabledIsTakenOnlyWhenParametrised()
		{
			SampleDeviceDtm dtm = Host.NewDtm(new FdtFrame());
			// A DTM that is not yet parametrised rejects the setting and keeps the flag off; after
			// Config it is accepted.
			Assert.False(dtm.PrivateDialogEnabled(true));
			Assert.False(dtm.IsPrivateDialogEnabled);
			dtm.Config(Host.UserInfo("operator"));
			Assert.True(dtm.PrivateDialogEnabled(true));
			Assert.True(dtm.IsPrivateDialogEnabled);
		}
	}

	/// <summary>A DTM that records the function its frame invoked.</summary>
	internal class RecordingDtm : SampleDeviceDtm
	{
		/// <summary>
		/// -1 means that no function was invoked.
		/// </summary>
		public long InvokedFunction = -1;

		protected override bool HandleIDtm_InvokeFunctionRequest(string invokeId, long functionId, string functionCall)
		{
			InvokedFunction = functionId;
			// Passing the call on to the base class keeps the finished event going to the frame.
			return base.HandleIDtm_InvokeFunctionRequest(invokeId, functionId, functionCall);
		}
	}

	/// <summary>A DTM without components.</summary>
	internal class BareDtm : SampleDeviceDtm
	{
		protected override bool CalculateFunctions(ref FunctionInfo FuncInfo)
		{
			// Reports success without adding any function, which leaves the function list empty.
			return true;
		}
	}

	/// <summary>A component whose function is shown in a GUI container of its own.</summary>
	internal class OuterContainerComponent : SampleGuiComponent, ICompModuleProvider
	{
		public const int FunctionId = 4;

		void ICompModuleProvider.GetFunctions(ref FunctionInfo FuncInfo)
		{
			FuncInfo.AddUserFunction("Outer", "Outer", "", FunctionId, STATUS.FUNCTION_ENABLED | STATUS.FUNCTION_OFFLINE, FEATURE.FEATURE_SHOW_NON_MODAL, "Example.SettingsGui", "", DATASET.DATASET_ACTIVE);
		}

		bool ICompModuleProvider.IsHandlingFunction(int functionId)
		{
			// Claims only its own id, so Settings keeps the configured container.
			return functionId == FunctionId;
		}

		string ICompModuleProvider.GetOuterProgID(int functionId)
		{
			return "Test.OuterContainer";
		}
	}
}
