/*
 * Tests of online parameter transfer: upload and download through a ParentCommunication to a
 * simulated FieldDevice, refusal of concurrent or failing requests, cancellation, combined
 * progress and the audit trail. Each transfer takes the frame's dataset lock, so the tests wait
 * for UnlockDataSet as well as for the finished event. Trigger receives the finished and cancel
 * callbacks of internal transfers. GatedFrame holds back audit-trail entries to show that finished
 * events wait for them.
 */
using System.Threading;
using CyleNor;
using Example;
using FdtHost;
using Jigfdt.Fdt100;
using Xunit;
using ZenbeFen.BaseDefinitions;

namespace CyleNor.Tests
{
	public class OnlineParameterTests
	{
		[Fact]
		public void UploadReadsTheDeviceIntoTheDatasetAndReleasesTheLock()
		{
			FdtFrame frame = new FdtFrame();
			SampleDeviceDtm dtm = CommunicationTests.Online(frame, new ParentCommunication(CommunicationTests.Device()));
			// The upload replaces the default dataset with the device's Range 400 and Unit psi. It
			// sets the dataset state to consistent-read and the storage state to NVM-equals-RAM,
			// and it leaves Device1 unlocked at the frame.
			Assert.True(dtm.UploadRequest("up-1", ""));
			Assert.True(frame.WaitFor("OnUploadFinished(up-1,True)", 5000));
			Assert.True(frame.WaitFor("UnlockDataSet(Device1)", 5000));
			Assert.Equal("400", dtm.BOModule.GetValue("Range"));
			Assert.Equal("psi", dtm.BOModule.GetValue("Unit"));
			Assert.Equal(DATASET_STATE.DATASET_STATE_CONSISTENT_READ, dtm.Parameter.DataSetState);
			Assert.Equal(STORAGE_STATE.STORAGE_STATE_NVM_EQUALS_RAM, dtm.Parameter.StorageState);
			Assert.False(frame.IsLocked("Device1"));

			// a trigger that throws on the result still ends the transfer and releases the lock
			frame.ClearEvents();
			// UploadRequestInternal hands the result to the given Trigger. Even though that
			// Trigger throws, the lock is still returned and up-2 is no longer registered as an
			// upload invoke id.
			Assert.True(dtm.UploadRequestInternal("up-2", "", new Trigger { Throws = true }));
			Assert.True(frame.WaitFor("UnlockDataSet(Device1)", 5000));
			Assert.False(dtm.Events.IsUploadInvokeId("up-2"));
		}

		[Fact]
		public void DownloadConnectsFirstWhenOnlyTheCommunicationIsSet()
		{
			FdtFrame frame = new FdtFrame();
			FieldDevice device = CommunicationTests.Device();
			RecordingParent parent = new RecordingParent(new ParentCommunication(device));
			SampleDeviceDtm dtm = Host.ParametrisedDtm(frame);
			// The DTM has a bus address and SetCommunication has been called, but there is no
			// explicit connect. DownloadRequest must connect by itself, as the
			// OnOnlineStateChanged(True) event shows.
			dtm.CommModule.BusAddress = "5";
			Assert.True(dtm.SetCommunication(parent));
			dtm.BOModule.SetValue("Range", "123");
			Assert.True(dtm.DownloadRequest("down-1", ""));
			Assert.True(frame.WaitFor("OnDownloadFinished(down-1,True)", 5000));
			Assert.True(frame.WaitFor("UnlockDataSet(Device1)", 5000));
			Assert.Contains("OnOnlineStateChanged(Device1,True)", frame.Events);
			Assert.Equal("123", device.Memory["Range"]);
			Assert.Equal("bar", device.Memory["Unit"]);
			// RecordingParent keeps only the read or write attribute of each request. The serial
			// is read once, then Range and Unit are written in that order, and Unit still holds
			// the default bar.
			Assert.Equal(new[] { "read=\"Serial\"", "write=\"Range\"", "write=\"Unit\"" }, parent.Requests.ToArray());
		}

		/// <summary>Passes the requests on to the parent and keeps what each transaction asked for.</summary>
		private class RecordingParent : IFdtCommunication
		{
			public readonly System.Collections.Generic.List<string> Requests = new System.Collections.Generic.List<string>();
			private readonly ParentCommunication _Parent;

			public RecordingParent(ParentCommunication parent) { _Parent = parent; }
			public bool ConnectRequest(object sink, string invokeId, string protocolId, string request) { return _Parent.ConnectRequest(sink, invokeId, protocolId, request); }
			public bool DisconnectRequest(string invokeId, string request) { return _Parent.DisconnectRequest(invokeId, request); }
			public bool TransactionRequest(string invokeId, string request)
			{
				// Requests is locked around the Add. Regex.Match yields an empty string when a
				// request holds no read or write attribute.
				lock (Requests) Requests.Add(System.Text.RegularExpressions.Regex.Match(request, "(read|write)=\"\\w+\"").Value);
				return _Parent.TransactionRequest(invokeId, request);
			}
		}

		[Fact]
		public void ARefusedRequestIsReportedAndASecondUploadIsRefused()
		{
			FdtFrame frame = new FdtFrame();
			SampleDeviceDtm offline = Host.ParametrisedDtm(frame);
			// Without communication the upload returns false and the frame gets an OnErrorMessage
			// with the upload text.
			Assert.False(offline.UploadRequest("up-0", ""));
			Assert.Contains("OnErrorMessage(Device1,The upload could not be performed.)", frame.Events);

			FdtFrame frame2 = new FdtFrame();
			SampleDeviceDtm dtm = CommunicationTests.WithCommunication(frame2, new ParentCommunication(CommunicationTests.Device()));
			Assert.True(dtm.UploadRequest("up-1", ""));
			// While up-1 is running, a second upload is refused, and up-2 never reports finished.
			Assert.False(dtm.UploadRequest("up-2", ""));
			Assert.True(frame2.WaitFor("OnUploadFinished(up-1,True)", 5000));
			Assert.True(frame2.WaitFor("UnlockDataSet(Device1)", 5000));
			Assert.False(dtm.HasDatasetLock);
			Assert.DoesNotContain("OnUploadFinished(up-2,True)", frame2.Events);

			// a module that throws on the request refuses it and releases the lock
			FdtFrame frame3 = new FdtFrame();
			// FailingComm throws from both request handlers. The test expects each throw to become
			// a false return, with the lock released and UnlockDataSet sent to the frame.
			FailingDtm failing = Host.ParametrisedDtm(frame3, new FailingDtm());
			failing.CommModule.BusAddress = "5";
			Assert.True(failing.SetCommunication(new ParentCommunication(CommunicationTests.Device())));
			Assert.False(failing.UploadRequest("up-3", ""));
			Assert.False(failing.HasDatasetLock);
			Assert.True(frame3.WaitFor("UnlockDataSet(Device1)", 5000));
			frame3.ClearEvents();
			// Events are cleared first, so this UnlockDataSet is proven to come from the download
			// and not the earlier upload.
			Assert.False(failing.DownloadRequest("down-3", ""));
			Assert.False(failing.HasDatasetLock);
			Assert.True(frame3.WaitFor("UnlockDataSet(Device1)", 5000));
			Assert.False(frame3.IsLocked("Device1"));
		}

		/// <summary>A device DTM whose communication module throws on each up- and download request.</summary>
		private class FailingDtm : CWDeviceDTM
		{
			public FailingDtm()
			{
				// Uses the sample business object so that only the communication module differs
				// from SampleDeviceDtm.
				InitializeComponents(new FailingComm(), new SampleBusinessObject());
			}

			protected override void HandleIDtmInformation_GetInformation(ref InformationInfo DtmInfo)
			{
				DtmInfo.Initialize("Failing DTM", "Tests", DTMACCESS.DTMACC_READ, "1.0", System.DateTime.Today);
			}

			protected override bool CalculateParameters(ref ParameterInfo ParameterInfo)
			{
				return true;
			}
		}

		/// <summary>
		/// Reuses SampleComm except for the two request handlers, which throw.
		/// </summary>
		private class FailingComm : SampleComm
		{
			protected override bool HandleIDtmOnlineParameter_UploadRequest(string invokeId, string parameterPath)
			{
				throw new System.InvalidOperationException("The module cannot upload.");
			}

			protected override bool HandleIDtmOnlineParameter_DownloadRequest(string invokeId, string parameterPath)
			{
				throw new System.InvalidOperationException("The module cannot download.");
			}
		}

		[Fact]
		public void CancelActionCancelsAQueuedTransferAndTellsItsTrigger()
		{
			FdtFrame frame = new FdtFrame();
			SampleDeviceDtm dtm = CommunicationTests.WithCommunication(frame, new ParentCommunication(CommunicationTests.Device()));
			Trigger trigger = new Trigger();
			// The upload is cancelled before it reports finished. The trigger gets
			// OnUpDownloadCanceled, the lock is returned, and cancelling the same id again returns
			// false.
			Assert.True(dtm.UploadRequestInternal("up-1", "", trigger));
			Assert.True(dtm.CancelAction("up-1"));
			Assert.True(trigger.Cancelled.WaitOne(5000));
			Assert.True(frame.WaitFor("UnlockDataSet(Device1)", 5000));
			Assert.False(dtm.CancelAction("up-1"));
			// ValidatedSerial being set shows the communication actually ran. The extra 200 ms
			// gives a late finished event time to appear before the test checks that none came and
			// that Finished is still null.
			Assert.True(SpinWait.SpinUntil(() => ((SampleComm)dtm.CommModule).ValidatedSerial != null, 5000));
			Thread.Sleep(200);
			Assert.DoesNotContain("OnUploadFinished(up-1,True)", frame.Events);
			Assert.Null(trigger.Finished);
			// The last progress event resets the bar to 0 and hides it.
			Assert.Equal("OnProgress(Device1,0,False)", System.Array.FindLast(frame.Events, e => e.StartsWith("OnProgress")));
		}

		[Fact]
		public void ProgressOfRunningTransfersIsCombinedIntoOneBar()
		{
			FdtFrame frame = new FdtFrame();
			SampleDeviceDtm dtm = Host.ParametrisedDtm(frame);
			frame.ClearEvents();
			// Two tasks share one bar. The test expects 60 on the first call to show as 30, the
			// first finished report as 50, and the second finished report to reset the bar to 0
			// and hide it.
			dtm.ProgressManager.AddTask();
			dtm.ProgressManager.AddTask();
			dtm.ProgressManager.OnProgress("Transfer", 60, true);
			dtm.ProgressManager.OnProgress("Transfer", 100, false);
			dtm.ProgressManager.OnProgress("Transfer", 100, false);
			// Percentages above 100 or below 0 return false and add no event, so the event list
			// holds exactly three entries.
			Assert.False(dtm.Events.OnProgress("Transfer", 101, true));
			Assert.False(dtm.Events.OnProgress("Transfer", -1, true));
			Assert.Equal(new[] { "OnProgress(Device1,30,True)", "OnProgress(Device1,50,True)", "OnProgress(Device1,0,False)" }, frame.Events);
		}

		[Fact]
		public void TheAuditTrailSpansTheTransfersAndFinishedEventsWaitForPendingEntries()
		{
			GatedFrame frame = new GatedFrame();
			SampleDeviceDtm dtm = Host.ParametrisedDtm(frame);
			// With the audit trail enabled, the upload opens a trail at the frame. GatedFrame
			// blocks AddEntry until Gate is set.
			dtm.Configuration.AuditTrailEnabled = true;
			dtm.CommModule.BusAddress = "5";
			dtm.SetCommunication(new ParentCommunication(CommunicationTests.Device()));
			Assert.True(dtm.UploadRequest("up-1", ""));
			dtm.AuditTrail.AuditTrailEntry("Range read");
			Assert.True(frame.WaitFor("AuditTrailStart(Device1)", 5000));
			// The half-second wait shows that OnUploadFinished is held back while the "Range read"
			// entry is still pending.
			Thread.Sleep(500);
			Assert.DoesNotContain("OnUploadFinished(up-1,True)", frame.Events);
			frame.Gate.Set();
			Assert.True(frame.WaitFor("OnUploadFinished(up-1,True)", 5000));
			Assert.True(frame.WaitFor("AuditTrailEnd(Device1)", 5000));
			// Every audit transaction opened at the frame is closed again once the trail ends.
			Assert.Equal(0, frame.OpenAuditTransactions);
		}

		private class GatedFrame : FdtFrame
		{
			public readonly ManualResetEvent Gate = new ManualResetEvent(false);

			public override void AddEntry(string systemTag, string entry)
			{
				// Waits at most 5000 ms. The result of WaitOne is ignored, so after a timeout the
				// entry is still added.
				Gate.WaitOne(5000);
				base.AddEntry(systemTag, entry);
			}
		}
	}

	/// <summary>
	/// Records what a DTM reports for an internal transfer. Cancelled is signalled on cancellation,
	/// and Finished holds the boxed result, staying null if no finished call came. Throws makes the
	/// upload callback fail after the result has been recorded.
	/// </summary>
	internal class Trigger : ITriggerUpDownloadHandler
	{
		public readonly ManualResetEvent Cancelled = new ManualResetEvent(false);
		public object Finished;
		public bool Throws;

		public void OnDownloadFinished(string invokeId, bool result) { Finished = result; }
		public void OnUploadFinished(string invokeId, bool result)
		{
			Finished = result;
			if (Throws) throw new System.InvalidOperationException("The receiver failed.");
		}
		public void OnUpDownloadCanceled(string invokeId) { Cancelled.Set(); }
		public string ErrorInformation { get; set; }
	}
}
