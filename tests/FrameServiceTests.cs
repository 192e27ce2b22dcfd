/*
 * Checks the services through which a DTM reaches its frame: event forwarding, error routing
 * during transfers, parameter changes held back by the dataset lock, message boxes and the private
 * input form, topology, shared DTM references, protocol support and resource lookups. Most tests
 * build a parametrised DTM on an FdtFrame that records each call as a text event, clear that
 * record, and then compare what follows. The helper classes each change one behaviour.
 * AnsweringFrame replays a set reply to user dialogs, BareContainer offers only schema and dataset
 * calls, and Labels builds its answers from its arguments so each lookup can be recognised.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CyleNor;
using Example;
using FdtHost;
using Jigfdt.Fdt100;
using Xunit;
using ZenbeFen.BaseDefinitions;

namespace CyleNor.Tests
{
	public class FrameServiceTests
	{
		[Fact]
		public void EventsReachTheFrame()
		{
			FdtFrame frame = new FdtFrame();
			SampleDeviceDtm dtm = Host.ParametrisedDtm(frame);
			// Clearing after parametrising is what lets the events below be checked by index from
			// 0.
			frame.ClearEvents();
			Assert.True(dtm.Events.OnErrorMessage("broken"));
			// A print request reaches the frame as a function call carrying the id 12.
			Assert.True(dtm.Events.OnPrint(12));
			Assert.True(dtm.Events.OnApplicationClosed("app-1"));
			dtm.Events.OnScanResponse("scan-1", "<FDT/>");
			dtm.Events.OnInvokedFunctionFinished("call-1", false);
			// Waiting for the last event ensures that all four earlier ones are recorded before
			// they are indexed.
			Assert.True(frame.WaitFor("OnInvokedFunctionFinished(call-1,False)", 5000));
			Assert.Equal("OnErrorMessage(Device1,broken)", frame.Events[0]);
			Assert.Contains("func:functionId=\"12\"", frame.Events[1]);
			Assert.Equal("OnApplicationClosed(app-1)", frame.Events[2]);
			Assert.Equal("OnScanResponse(scan-1,<FDT/>)", frame.Events[3]);
		}

		[Fact]
		public void AnErrorDuringATransferGoesToItsTrigger()
		{
			FdtFrame frame = new FdtFrame();
			SampleDeviceDtm dtm = Host.ParametrisedDtm(frame);
			Trigger trigger = new Trigger();
			// While an upload started with a trigger is running, error messages go to that
			// trigger's ErrorInformation instead of the frame, so the frame records nothing.
			Assert.True(dtm.Events.OnUploadStarted("up-1", trigger));
			frame.ClearEvents();
			dtm.Events.OnErrorMessage("device busy");
			Assert.Equal("device busy", trigger.ErrorInformation);
			Assert.Empty(frame.Events);
		}

		[Fact]
		public void ParameterChangesWaitWhileTheDtmHoldsTheLock()
		{
			FdtFrame frame = new FdtFrame();
			SampleDeviceDtm dtm = Host.ParametrisedDtm(frame);
			// An updated storage state gives OnParameterChanged something to report. The lock then
			// shows that nothing reaches the frame while the DTM holds the dataset.
			dtm.Parameter.SetStorageState = STORAGE_STATE.STORAGE_STATE_UPDATED;
			Assert.True(dtm.LockDataset());
			frame.ClearEvents();
			dtm.Events.OnParameterChanged("<FDT/>");
			Thread.Sleep(200);
			Assert.DoesNotContain("OnParameterChanged(Device1)", frame.Events);
			dtm.UnlockDataset();
			// The change is reported again after unlocking; the test does not rely on the earlier,
			// withheld call being delivered late.
			dtm.Events.OnParameterChanged("<FDT/>");
			Assert.True(frame.WaitFor("OnParameterChanged(Device1)", 5000));
		}

		[Fact]
		public void MessageBoxesGoToTheFrameAndTheirAnswerIsMapped()
		{
			AnsweringFrame frame = new AnsweringFrame();
			SampleDeviceDtm dtm = Host.ParametrisedDtm(frame);
			string answer = null;
			// With no Reply set, AnsweringFrame falls back to the base frame's answer, which must
			// carry a resultMessage.
			Assert.True(dtm.Dialog.UserDialog("<FDT/>", ref answer));
			Assert.Contains("resultMessage", answer);

			// The base frame's reply yields the default button here until DialogButton is set.
			// LastMessage shows that the yes/no group was sent as "buttonsYesNo".
			Assert.Equal(MSGBOXBTN.BTN_NO, dtm.Dialog.FdtMessageBox("Sure?", MSGBOXTYPE.MSGBOX_QUESTION, MSGBOXBTNGROUP.BUTTONS_YESNO, MSGBOXBTN.BTN_NO));
			Assert.Contains("messageButtons=\"buttonsYesNo\"", frame.LastMessage);
			frame.DialogButton = "buttonYes";
			Assert.Equal(MSGBOXBTN.BTN_YES, dtm.Dialog.FdtMessageBox("Sure?", MSGBOXTYPE.MSGBOX_QUESTION, MSGBOXBTNGROUP.BUTTONS_YESNO, MSGBOXBTN.BTN_NO));
			frame.Reply = "<FDT xmlns=\"x-schema:FDTUserMessageSchema.xml\"><FDTUserMessage resultMessage=\"buttonRetry\"/></FDT>";
			Assert.Equal(MSGBOXBTN.BTN_RETRY, dtm.Dialog.FdtMessageBox("Again?", MSGBOXTYPE.MSGBOX_STOP, MSGBOXBTNGROUP.BUTTONS_RETRYCANCEL, MSGBOXBTN.BTN_CANCEL));
			// "buttonHelp" is not among the retry/cancel buttons, yet it maps to BTN_ABORT rather
			// than the default.
			frame.Reply = "<FDT xmlns=\"x-schema:FDTUserMessageSchema.xml\"><FDTUserMessage resultStatus=\"ok\" resultMessage=\"buttonHelp\"/></FDT>";
			Assert.Equal(MSGBOXBTN.BTN_ABORT, dtm.Dialog.FdtMessageBox("Again?", MSGBOXTYPE.MSGBOX_STOP, MSGBOXBTNGROUP.BUTTONS_RETRYCANCEL, MSGBOXBTN.BTN_CANCEL));
			// A reply that is not XML falls back to the default button passed in.
			frame.Reply = "not xml";
			Assert.Equal(MSGBOXBTN.BTN_CANCEL, dtm.Dialog.FdtMessageBox("Again?", MSGBOXTYPE.MSGBOX_STOP, MSGBOXBTNGROUP.BUTTONS_RETRYCANCEL, MSGBOXBTN.BTN_CANCEL));
		}

		[Fact]
		public void ThePrivateFormAsksAgainUntilTheValueConverts()
		{
			SampleDeviceDtm dtm = Host.ParametrisedDtm(new FdtFrame());
			// With the private dialog enabled, the value overload of FdtMessageBox shows a
			// PrivateUserForm instead of asking the frame.
			dtm.PrivateDialogEnabled(true);
			string[] typed = { "not a number", "42" };
			int shown = 0;
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			timer.Interval = 100;
			// A Windows Forms timer ticks on the thread whose messages the modal form is pumping,
			// so it can fill in and accept the form while FdtMessageBox blocks.
			timer.Tick += delegate
			{
				foreach (Form form in Application.OpenForms)
				{
					PrivateUserForm dialog = form as PrivateUserForm;
					// The bound on shown stops the timer's input after the two prepared entries,
					// even if another form appears.
					if (dialog != null && dialog.Visible && shown < typed.Length)
					{
						dialog.SetInputData(typed[shown++]);
						((Button)dialog.AcceptButton).PerformClick();
						return;
					}
				}
			};
			timer.Start();
			object result;
			MSGBOXBTN button = dtm.Dialog.FdtMessageBox("Range?", MSGBOXTYPE.MSGBOX_QUESTION, MSGBOXBTNGROUP.BUTTONS_OKCANCEL, MSGBOXBTN.BTN_OK, 7, out result);
			timer.Stop();
			Assert.Equal(MSGBOXBTN.BTN_OK, button);
			// The first entry does not convert to a number, so the form is shown again. The second
			// converts to 42, giving two showings in all.
			Assert.Equal(42, result);
			Assert.Equal(2, shown);

			// a form used again shows the buttons that an earlier use hid
			using (PrivateUserForm form = new PrivateUserForm())
			{
				form.SetDialogData("Range?", "7", DialogResult.None, DialogResult.OK, DialogResult.None, 2);
				// Each DialogResult.None in the first call hid a button, and the second call's Yes
				// and No must become visible again on the reused form.
				form.SetDialogData("Range?", "7", DialogResult.Yes, DialogResult.None, DialogResult.No, 1);
				form.Show();
				Assert.Equal(new[] { "No", "Yes" }, form.Controls.OfType<Button>().Where(b => b.Visible).Select(b => b.Text).OrderBy(t => t).ToArray());
				Assert.True(((Button)form.AcceptButton).Visible);
				form.Close();
			}
		}

		[Fact]
		public void TopologyWorksThroughTheFramesTopology()
		{
			FdtFrame frame = new FdtFrame();
			SampleDeviceDtm dtm = Host.ParametrisedDtm(frame);
			// The frame names the new child "Child1" and records its device type, which is read
			// back to confirm the type information was passed on.
			string child = dtm.Topology.CreateChild(new DeviceTypeInfo(SampleDeviceDtm.DeviceType), "Device1/Channel1");
			Assert.Equal("Child1", child);
			Assert.Contains("Sample Transmitter", frame.DeviceTypeOf(child));
			string second = dtm.Topology.CreateChild(SampleDeviceDtm.DeviceType, "Device1");
			string[] children = null;
			Assert.True(dtm.Topology.GetChildNodes("Device1", "", ref children));
			// Children are listed in creation order, and both CreateChild overloads add under
			// Device1.
			Assert.Equal(new[] { child, second }, children);
			string parent = "";
			string[] parents = null;
			Assert.True(dtm.Topology.GetParentNodes(child, ref parent, ref parents));
			Assert.Equal("Device1", parent);
			Assert.Equal(new[] { "Device1" }, parents);
			// Moving the second child to "Other" and deleting the first leaves Device1 with an
			// empty child list.
			Assert.True(dtm.Topology.MoveChild(second, "Other"));
			Assert.True(dtm.Topology.DeleteChild(child, "Device1"));
			Assert.True(dtm.Topology.GetChildNodes("Device1", "", ref children));
			Assert.Empty(children);
			Assert.Contains("systemTag=\"Device1\"", dtm.Topology.GetDtmInfoList());
		}

		[Fact]
		public void ADtmForASystemTagIsSharedWithReferenceCounts()
		{
			FdtFrame frame = new FdtFrame();
			SampleDeviceDtm dtm = Host.ParametrisedDtm(frame);
			SampleDeviceDtm other = new SampleDeviceDtm();
			// Registers a second DTM under the tag Device2, with Device1 as its parent.
			frame.AddDtm("Device2", other, "Device1");
			Assert.Same(other, dtm.Topology.GetDtmForSystemTag("Device2"));
			Assert.Same(other, dtm.Topology.GetDtmForSystemTag("Device2"));
			// Two lookups leave a count of 1, and only the second release brings it to 0. An
			// unknown tag yields null.
			Assert.Equal(1, frame.References("Device2"));
			Assert.True(dtm.Topology.ReleaseDtmForSystemTag("Device2"));
			Assert.Equal(1, frame.References("Device2"));
			Assert.True(dtm.Topology.ReleaseDtmForSystemTag("Device2"));
			Assert.Equal(0, frame.References("Device2"));
			Assert.Null(dtm.Topology.GetDtmForSystemTag("Unknown"));
		}

		[Fact]
		public void ProtocolSupportIsReadFromTheDtmsParameters()
		{
			FdtFrame frame = new FdtFrame();
			SampleDeviceDtm parent = Host.ParametrisedDtm(frame);
			SampleDeviceDtm child = Host.ParametrisedDtm(frame, new SampleDeviceDtm(), "Device2", "Device1");
			Assert.True(parent.Topology.DTMSupportsProtocol("Device1", "generic", false));
			// The expected results are pinned for both spellings and both values of the flag; HART
			// is not supported at all.
			Assert.False(parent.Topology.DTMSupportsProtocol("Device1", "GENERIC", true));
			Assert.False(parent.Topology.DTMSupportsProtocol("Device1", "HART", false));
			Assert.True(child.Topology.DTMParentSupportsProtocol("GENERIC", false));
			// The lookups for protocol support must not leave a reference to Device1 held.
			Assert.Equal(0, frame.References("Device1"));
		}

		[Fact]
		public void WithoutATopologyEachCallGivesItsEmptyAnswer()
		{
			SampleDeviceDtm dtm = new SampleDeviceDtm();
			((Jigfdt.COMInterop.UCOMIPersistStreamInit)dtm).InitNew();
			dtm.Environment("Device1", new BareContainer());
			dtm.InitNew(SampleDeviceDtm.DeviceType);
			dtm.Config(Host.UserInfo("operator"));
			string parent = "";
			string[] tags = null;
			// Each topology call falls back to its empty answer: "", false or null.
			Assert.Equal("", dtm.Topology.CreateChild(SampleDeviceDtm.DeviceType, "Device1"));
			Assert.False(dtm.Topology.DeleteChild("Child1", "Device1"));
			Assert.False(dtm.Topology.MoveChild("Child1", "Device1"));
			Assert.False(dtm.Topology.GetParentNodes("Device1", ref parent, ref tags));
			Assert.False(dtm.Topology.GetChildNodes("Device1", "", ref tags));
			Assert.Null(dtm.Topology.GetDtmForSystemTag("Device1"));
			Assert.False(dtm.Topology.DTMSupportsProtocol("Device1", "GENERIC", false));
			Assert.Equal("", dtm.Topology.GetDtmInfoList());
		}

		[Fact]
		public void ResourceLookupsGoToTheResourceManagerOnceItIsSet()
		{
			SampleDeviceDtm dtm = Host.ParametrisedDtm(new FdtFrame());
			// Before a resource manager is set, lookups give null or "" and IsUsable is false. A
			// null manager is refused.
			Assert.Null(dtm.Resource.GetResourceLabel("Range", DATASET.DATASET_ACTIVE));
			Assert.Equal("", dtm.Resource.GetPrintModuleReference(1, DATASET.DATASET_ACTIVE));
			Assert.False(dtm.Resource.IsUsable);
			Assert.False(dtm.Resource.SetResourceManager(null));
			Assert.True(dtm.Resource.SetResourceManager(new Labels()));
			// The label lookup is passed the scope "GLOBAL", while a description keeps the scope
			// it was given.
			Assert.Equal("GLOBAL/Range", dtm.Resource.GetResourceLabel("Range", DATASET.DATASET_ACTIVE));
			Assert.Equal("Menu/Range", dtm.Resource.GetResourceDescription("Menu", "Range", DATASET.DATASET_ACTIVE));
			Assert.Equal("print-1", dtm.Resource.GetPrintModuleReference(1, DATASET.DATASET_ACTIVE));
		}

		private class AnsweringFrame : FdtFrame
		{
			public string Reply;
			public string LastMessage;

			public override string UserDialog(string systemTag, string dialogData)
			{
				LastMessage = dialogData;
				// Records the last dialog data so tests can inspect what was sent. A null Reply
				// defers to the base frame.
				return Reply ?? base.UserDialog(systemTag, dialogData);
			}
		}

		/// <summary>A container that offers no topology, events or dialogs.</summary>
		private class BareContainer : IFdtContainer
		{
			public string GetXmlSchemaPath() { return ""; }
			public bool LockDataSet(string systemTag) { return true; }
			public bool UnlockDataSet(string systemTag) { return true; }
			public void SaveRequest(string systemTag) { }
		}

		private class Labels : ICompResource
		{
			public string GetResourceLabel(string strScope, string strObjectName, DATASET dataset) { return strScope + "/" + strObjectName; }
			public string GetResourceDescription(string strScope, string strObjectName, DATASET dataset) { return strScope + "/" + strObjectName; }
			public string GetResourceEnumItem(string strScope, string strObjectName, uint iIndex, DATASET dataset) { return strObjectName + iIndex; }
			public string[] GetRootMenus(string strScope, DATASET dataset) { return new string[0]; }
			public string[,] GetMenuElements(string strScope, string strMenuName, DATASET dataset) { return new string[0, 0]; }
			public int[] GetEnumItems(string strObjectName, DATASET dataset) { return new int[0]; }
			public string GetPrintModuleReference(int FunctionID, DATASET dataset) { return "print-" + FunctionID; }
		}
	}
}
