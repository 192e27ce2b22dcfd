/*
 * Exercises a sample device DTM's communication lifecycle against a recording frame and a parent
 * communication that wraps a simulated field device: setting communication, connecting, refused
 * and failed connects, transaction blocks, cancellation, disconnect, abort and release. The static
 * helpers build state in layers. Device supplies the memory values, WithCommunication parametrises
 * the DTM and sets the parent, and Online also connects and waits for the frame to report the
 * online state and a closed progress bar. Asynchronous outcomes are awaited through frame events
 * with a five-second limit, while checks that something did not happen sleep briefly first.
 * RecordingCallback captures transaction values and the final block state, and StandaloneComm
 * exposes the base module's state-change request for a module with no parent.
 */
using System.Collections;
using System.Resources;
using CyleNor;
using Example;
using FdtHost;
using Xunit;
using ZenbeFen.BaseDefinitions;
using ZenbeFen.Communication;

namespace CyleNor.Tests
{
	public class CommunicationTests
	{
		/// <summary>
		/// Builds a simulated device at bus address "5", matching the BusAddress the helpers set.
		/// Its memory holds the three values that the transaction and validation tests read back.
		/// Tests set other addresses ("" and "9") to provoke a refused connect and a failed one.
		/// </summary>
		internal static FieldDevice Device()
		{
			FieldDevice device = new FieldDevice("5");
			device.Memory["Serial"] = "SN-7";
			device.Memory["Range"] = "400";
			device.Memory["Unit"] = "psi";
			return device;
		}

		/// <summary>A parametrised sample DTM with its communication set to a parent with the device.</summary>
		internal static SampleDeviceDtm WithCommunication(FdtFrame frame, ParentCommunication parent)
		{
			// SetCommunication is only accepted on a parametrised DTM, as the first test shows
			// with an unparametrised one, so parametrising must come first.
			SampleDeviceDtm dtm = Host.ParametrisedDtm(frame);
			dtm.CommModule.BusAddress = "5";
			Assert.True(dtm.SetCommunication(parent));
			return dtm;
		}

		internal static SampleDeviceDtm Online(FdtFrame frame, ParentCommunication parent)
		{
			SampleDeviceDtm dtm = WithCommunication(frame, parent);
			Assert.True(dtm.CommModule.ConnectRequest());
			// Both events are needed: the online-state change alone does not show that the connect
			// progress has been closed.
			Assert.True(frame.WaitFor("OnOnlineStateChanged(Device1,True)", 5000));
			Assert.True(frame.WaitFor("OnProgress(Device1,0,False)", 5000));
			return dtm;
		}

		[Fact]
		public void SetCommunicationSetsItAndConnectsAtOnceWithDirectConnect()
		{
			FdtFrame frame = new FdtFrame();
			SampleDeviceDtm notYet = Host.NewDtm(new FdtFrame());
			// A DTM from NewDtm has not been configured yet, so it rejects the communication.
			Assert.False(notYet.SetCommunication(new ParentCommunication(Device())));

			SampleDeviceDtm dtm = WithCommunication(frame, new ParentCommunication(Device()));
			Assert.Equal(FDT_STATE.COMMUNICATION_SET, dtm.CurrentState);

			FdtFrame directFrame = new FdtFrame();
			SampleDeviceDtm direct = Host.ParametrisedDtm(directFrame);
			// With DirectConnect set, SetCommunication starts the connect itself, so no
			// ConnectRequest call follows.
			direct.Configuration.DirectConnect = true;
			direct.CommModule.BusAddress = "5";
			direct.SetCommunication(new ParentCommunication(Device()));
			Assert.True(directFrame.WaitFor("OnOnlineStateChanged(Device1,True)", 5000));
		}

		[Fact]
		public void ConnectTakesTheDtmOnlineAndValidatesTheDevice()
		{
			FdtFrame frame = new FdtFrame();
			ParentCommunication parent = new ParentCommunication(Device());
			SampleDeviceDtm dtm = Online(frame, parent);
			Assert.Equal(FDT_STATE.State_ONLINE_CONNECTED, dtm.CurrentState);
			// After connecting, the module holds the parent's reference, and the sample module has
			// read "SN-7" from the device memory to validate it.
			Assert.Equal(parent.CommunicationReference, dtm.CommModule.CommunicationReference);
			Assert.Equal("SN-7", ((SampleComm)dtm.CommModule).ValidatedSerial);
		}

		[Fact]
		public void ARefusedOrFailedConnectReturnsToCommunicationSetAndEndsWaitingTransfers()
		{
			FdtFrame frame = new FdtFrame();
			SampleDeviceDtm refused = WithCommunication(frame, new ParentCommunication(Device()));
			// An empty address makes the parent refuse the connect. UploadRequest still returns
			// true because it starts a connect of its own, and the failure then arrives as a
			// finished event with False.
			refused.CommModule.BusAddress = "";
			Assert.True(refused.UploadRequest("up-1", ""));
			Assert.True(frame.WaitFor("OnUploadFinished(up-1,False)", 5000));
			Assert.Contains("OnErrorMessage(Device1,The connect request was refused by the parent communication.)", frame.Events);
			Assert.Equal(FDT_STATE.COMMUNICATION_SET, refused.CurrentState);
			// Even after a refusal, the most recent progress event must close the progress bar.
			Assert.EndsWith(",False)", System.Array.FindLast(frame.Events, e => e.StartsWith("OnProgress")));

			FdtFrame frame2 = new FdtFrame();
			SampleDeviceDtm failed = WithCommunication(frame2, new ParentCommunication(Device()));
			// No device answers at "9", so the connect fails. The UnlockDataSet event shows that
			// the dataset taken for the transfer is given back.
			failed.CommModule.BusAddress = "9";
			Assert.True(failed.UploadRequest("up-2", ""));
			Assert.True(frame2.WaitFor("OnUploadFinished(up-2,False)", 5000));
			Assert.Contains("OnErrorMessage(Device1,The connection could not be established.)", frame2.Events);
			Assert.True(frame2.WaitFor("UnlockDataSet(Device1)", 5000));
			Assert.Equal(FDT_STATE.COMMUNICATION_SET, failed.CurrentState);
		}

		[Fact]
		public void AConnectResponseWithoutRequestOrInTheWrongStateIsIgnored()
		{
			FdtFrame frame = new FdtFrame();
			SampleDeviceDtm dtm = WithCommunication(frame, new ParentCommunication(Device()));
			// A response whose invoke id matches no request is dropped in both the
			// communication-set state and the online state.
			dtm.OnConnectResponse("nobody-asked", "<FDT><ConnectResponse communicationReference=\"R\"/></FDT>");
			SampleDeviceDtm online = Online(new FdtFrame(), new ParentCommunication(Device()));
			online.OnConnectResponse("nobody-asked", "<FDT><ConnectResponse communicationReference=\"R\"/></FDT>");
			// Gives any asynchronous handling time to run before the states are checked.
			System.Threading.Thread.Sleep(200);
			Assert.Equal(FDT_STATE.COMMUNICATION_SET, dtm.CurrentState);
			Assert.Equal("", dtm.CommModule.CommunicationReference);
			Assert.Equal(FDT_STATE.COMMUNICATION_UP, online.CurrentState);
		}

		[Fact]
		public void TransactionResponsesReachTheBlocksCallbackInOrder()
		{
			FdtFrame frame = new FdtFrame();
			ParentCommunication parent = new ParentCommunication(Device());
			SampleDeviceDtm dtm = Online(frame, parent);
			// The cast reaches the manager's queue-level calls, which the module's interface type
			// does not show.
			CWTransactionManagerFDT manager = (CWTransactionManagerFDT)dtm.CommModule.TransactionManager;
			RecordingCallback callback = new RecordingCallback();
			TransactionQueue queue = new TransactionQueue();
			foreach (string name in new[] { "Unit", "Serial", "Range" })
			{
				// Each request carries the parent's reference and a memory key. The order Unit,
				// Serial, Range is why the values arrive as "psi", "SN-7", "400".
				queue.Enqueue(new BaseTransactionInfo("<FDT><TransactionRequest communicationReference=\"" + parent.CommunicationReference + "\" read=\"" + name + "\"/></FDT>", null));
			}
			manager.TransactionRequest(new TransactionBlock(queue, callback, TRANSACTION_TYPE.TT_ACYCLIC, TRANSACTION_PRIORITY.TP_TRANSPARENT, TBLOCK_ATTRIBUTES.TBA_NONE, "block", ""));
			// True means a queued block was started. Once the queue is drained, a further trigger
			// returns false.
			Assert.True(manager.TriggerNextJob());
			Assert.True(callback.Ended.WaitOne(5000));
			Assert.Equal(new[] { "psi", "SN-7", "400" }, callback.Values.ToArray());
			Assert.Equal(TBLOCK_STATE.TBS_FINISHED, callback.EndState);
			Assert.False(manager.TriggerNextJob());

			// A response for an unknown invoke id must not disturb the manager before the next
			// block.
			manager.OnTransactionResponse("stray", "<FDT/>");
			// The emptied queue is reused with a request naming a reference the parent does not
			// know. The block fails at once, so EndState is checked without waiting.
			queue.Enqueue(new BaseTransactionInfo("<FDT><TransactionRequest communicationReference=\"wrong\" read=\"Unit\"/></FDT>", null));
			// The same callback is reused, so its event is reset before the second block.
			callback.Ended.Reset();
			manager.TransactionRequest(new TransactionBlock(queue, callback, TRANSACTION_TYPE.TT_ACYCLIC, TRANSACTION_PRIORITY.TP_TRANSPARENT, TBLOCK_ATTRIBUTES.TBA_NONE, "refused", ""));
			Assert.False(manager.TriggerNextJob());
			Assert.Equal(TBLOCK_STATE.TBS_FAILED, callback.EndState);
		}

		[Fact]
		public void ClearAllJobsAndCancelUpDownloadEndQueuedWork()
		{
			FdtFrame frame = new FdtFrame();
			SampleDeviceDtm dtm = WithCommunication(frame, new ParentCommunication(Device()));
			CWTransactionManagerFDT manager = (CWTransactionManagerFDT)dtm.CommModule.TransactionManager;
			RecordingCallback callback = new RecordingCallback();
			// The block is only queued, not triggered, so it is still pending when the download is
			// cancelled.
			manager.TransactionRequest(new TransactionBlock(new TransactionQueue(), callback, TRANSACTION_TYPE.TT_ACYCLIC, TRANSACTION_PRIORITY.TP_TRANSPARENT, TBLOCK_ATTRIBUTES.TBA_NONE, "block", ""));
			Assert.True(dtm.DownloadRequest("down-1", ""));
			// Cancelling ends the download with False and reports the given text as an error
			// message. It leaves queued transaction blocks untouched, which is why EndState is
			// still null until ClearAllJobs fails them.
			manager.CancelUpDownload("stopped");
			Assert.True(frame.WaitFor("OnDownloadFinished(down-1,False)", 5000));
			Assert.Contains("OnErrorMessage(Device1,stopped)", frame.Events);
			Assert.Null(callback.EndState);
			manager.ClearAllJobs(COMMUNICATION_ERROR.COMMUNICATION_ERROR_PERFORMING);
			Assert.Equal(TBLOCK_STATE.TBS_FAILED, callback.EndState);
		}

		[Fact]
		public void DisconnectTakesTheDtmBackToCommunicationSet()
		{
			FdtFrame frame = new FdtFrame();
			ParentCommunication parent = new ParentCommunication(Device());
			SampleDeviceDtm dtm = Online(frame, parent);
			Assert.True(dtm.CommModule.DisconnectRequest());
			Assert.True(frame.WaitFor("OnOnlineStateChanged(Device1,False)", 5000));
			Assert.Equal(FDT_STATE.COMMUNICATION_SET, dtm.CurrentState);
			// After disconnecting, the parent forgets its reference (null) while the module's
			// reference is reset to "".
			Assert.Null(parent.CommunicationReference);
			Assert.Equal("", dtm.CommModule.CommunicationReference);
		}

		[Fact]
		public void ADisconnectResponseThatDoesNotConvertLeavesTheDtmWaitingToDisconnect()
		{
			FdtFrame frame = new FdtFrame();
			SampleDeviceDtm dtm = Online(frame, new ParentCommunication(Device()));
			// The response is not of the expected form, so no disconnect completes and the DTM is
			// left in the wait-disconnect state.
			dtm.OnDisconnectResponse("unasked", "<FDT><Nothing/></FDT>");
			System.Threading.Thread.Sleep(200);
			Assert.Equal(FDT_STATE.COMMUNICATION_WAITD, dtm.CurrentState);
		}

		[Fact]
		public void AnAbortOfTheOwnConnectionEndsItAndAnUnknownOneIsIgnored()
		{
			FdtFrame frame = new FdtFrame();
			ParentCommunication parent = new ParentCommunication(Device());
			SampleDeviceDtm dtm = Online(frame, parent);
			// An abort naming another connection changes nothing. The later Abort on the real
			// parent fails the pending block, takes the DTM offline and clears its reference.
			dtm.OnAbort("somebody-else");
			Assert.Equal(FDT_STATE.COMMUNICATION_UP, dtm.CurrentState);
			RecordingCallback callback = new RecordingCallback();
			((CWTransactionManagerFDT)dtm.CommModule.TransactionManager).TransactionRequest(new TransactionBlock(new TransactionQueue(), callback, TRANSACTION_TYPE.TT_ACYCLIC, TRANSACTION_PRIORITY.TP_TRANSPARENT, TBLOCK_ATTRIBUTES.TBA_NONE, "pending", ""));
			parent.Abort();
			Assert.Equal(FDT_STATE.COMMUNICATION_SET, dtm.CurrentState);
			Assert.Equal(TBLOCK_STATE.TBS_FAILED, callback.EndState);
			Assert.Contains("OnOnlineStateChanged(Device1,False)", frame.Events);
			Assert.Equal("", dtm.CommModule.CommunicationReference);
		}

		[Fact]
		public void ReleasingTheCommunicationDisconnectsFirst()
		{
			FdtFrame frame = new FdtFrame();
			SampleDeviceDtm dtm = Online(frame, new ParentCommunication(Device()));
			// Preparing to release disconnects first: the offline event is already recorded when
			// the prepared event arrives, and connects are refused from then on.
			Assert.True(dtm.PrepareToReleaseCommunication());
			Assert.True(frame.WaitFor("OnPreparedToReleaseCommunication(Device1)", 5000));
			Assert.Contains("OnOnlineStateChanged(Device1,False)", frame.Events);
			Assert.False(dtm.CommModule.ConnectRequest());
			Assert.True(dtm.ReleaseCommunication());
			// Releasing the communication goes back to the parametrised state, where connecting
			// stays refused.
			Assert.Equal(FDT_STATE.State_PARAMETRISED, dtm.CurrentState);
			Assert.True(dtm.CommModule.ConnectRequest() == false);
		}

		[Fact]
		public void ACommunicationModuleWithoutParentFollowsItsTransitionTable()
		{
			TestCommDtm dtm = Host.ParametrisedDtm(new FdtFrame(), new TestCommDtm(new StandaloneComm()));
			// A module built with no parent accepts a null parent. Its own connect and disconnect
			// calls are refused, so the test drives the state table directly.
			Assert.True(dtm.SetCommunication(null));
			StandaloneComm comm = (StandaloneComm)dtm.CommModule;
			Assert.False(comm.ConnectRequest());
			Assert.False(comm.DisconnectRequest());
			Assert.False(comm.Request(FDT_STATE.COMMUNICATION_UP));
			// From the set state, UP is only reachable through WAIT. From UP, SET is only
			// reachable through WAITT.
			Assert.True(comm.Request(FDT_STATE.COMMUNICATION_WAIT));
			Assert.True(comm.Request(FDT_STATE.COMMUNICATION_UP));
			Assert.False(comm.Request(FDT_STATE.COMMUNICATION_SET));
			Assert.True(comm.Request(FDT_STATE.COMMUNICATION_WAITT));
			Assert.True(comm.Request(FDT_STATE.COMMUNICATION_SET));
			// With online validation switched off, WAIT is still allowed but the step to UP is
			// refused, while WAITD is accepted.
			dtm.Configuration.OnlineValidationState = false;
			Assert.True(comm.Request(FDT_STATE.COMMUNICATION_WAIT));
			Assert.False(comm.Request(FDT_STATE.COMMUNICATION_UP));
			Assert.True(comm.Request(FDT_STATE.COMMUNICATION_WAITD));
			Assert.Null(comm.TransactionManager);
		}
	}

	/// <summary>
	/// Records what a transaction block reports so that tests can check order and outcome.
	/// </summary>
	internal class RecordingCallback : ITransactionCallback
	{
		public readonly ArrayList Values = new ArrayList();
		public object EndState;
		public readonly System.Threading.ManualResetEvent Ended = new System.Threading.ManualResetEvent(false);

		public void OnTransactionResponse(BaseTransactionInfo TInfo)
		{
			System.Xml.XmlDocument response = new System.Xml.XmlDocument();
			response.LoadXml(TInfo.FieldbusFrameResponse);
			// Takes the value attribute of the first child of the response's root element, one
			// value per transaction.
			Values.Add(((System.Xml.XmlElement)response.DocumentElement.FirstChild).GetAttribute("value"));
		}

		public void OnTransactionBlockStateChange(TransactionBlock TBlock, TBLOCK_STATE blockState)
		{
			// EndState is an object rather than the enum so that null can mean no state change has
			// been reported yet.
			EndState = blockState;
			Ended.Set();
		}
	}

	/// <summary>A communication module that runs a bus of its own, without a parent.</summary>
	internal class StandaloneComm : CWBaseCommunicationComm
	{
		public StandaloneComm() : base(false)
		{
		}

		protected override string ProtocolId
		{
			get { return "LOCAL"; }
		}

		public bool Request(FDT_STATE state)
		{
			// Exposes the protected state-change request so a test can try each target state.
			return FDTStateChangeRequest(state);
		}
	}

}
