using System;
using System.Collections;
using System.Resources;
using System.Xml;
using CyleNor;
using Example;
using FdtHost;
using Jigfdt.Fdt100;
using Xunit;
using ZenbeFen.BaseDefinitions;
using ZenbeFen.Communication;

namespace CyleNor.Tests
{
	public class ChannelTests
	{
		[Fact]
		public void ACommunicationDtmOffersItsChannels()
		{
			ChannelDtm dtm = Host.ParametrisedDtm(new FdtFrame(), new ChannelDtm());
			IFdtChannelCollection channels = dtm.GetChannels();
			// The DTM is expected to be its own channel collection rather than a separate object.
			Assert.Same(dtm, channels);
			Assert.Equal(2, channels.Count);
			object name = "B";
			// get_Item takes a name or an index; A is added before B, so index 1 giving A means
			// the index is expected to count from one.
			object index = 1;
			Assert.Equal("B", ((TestChannel)channels.get_Item(ref name)).ChannelName);
			Assert.Equal("A", ((TestChannel)channels.get_Item(ref index)).ChannelName);
			Assert.Equal("A", dtm.Channel("A").ChannelName);
			Assert.Null(dtm.Channel("C"));
			Assert.False(dtm.AddChannel(new TestChannel("A")));
			ArrayList names = new ArrayList();
			foreach (TestChannel channel in dtm)
			{
				names.Add(channel.ChannelName);
			}
			Assert.Equal(new[] { "A", "B" }, names.ToArray());
		}

		[Fact]
		public void ChannelsAreSavedAndLoadedWithTheDtmAndReleasedWithIt()
		{
			FdtFrame frame = new FdtFrame();
			ChannelDtm dtm = Host.ParametrisedDtm(frame, new ChannelDtm());
			((TestChannel)dtm.Channel("B")).Setting = "fast";
			ComStream stream = new ComStream();
			// TestChannel.Save writes B's setting as the resource Channel.B with the value fast,
			// so it travels in the DTM's stream.
			dtm.Save(stream, true);

			// The copy is loaded straight from the saved bytes without going through Host, so Load
			// alone must bring back channel B with its setting.
			ChannelDtm copy = new ChannelDtm();
			copy.Load(new ComStream(stream.ToArray()));
			Assert.Equal("fast", ((TestChannel)copy.Channel("B")).Setting);

			TestChannel a = (TestChannel)dtm.Channel("A");
			dtm.PrepareToRelease();
			Assert.True(frame.WaitFor("OnPreparedToRelease(Device1)", 5000));
			// PrepareToRelease is expected to have called Release on channel A by the time the
			// frame hears OnPreparedToRelease.
			Assert.Contains("Release", a.Heard.ToArray());
		}

		[Fact]
		public void ChannelsHearTheConnectionResultAndAborts()
		{
			FdtFrame frame = new FdtFrame();
			ParentCommunication parent = new ParentCommunication(CommunicationTests.Device());
			GatewayDtm dtm = Host.ParametrisedDtm(frame, new GatewayDtm());
			TestChannel a = (TestChannel)dtm.Channel("A");
			// ParentCommunication opens a connection only when this address equals its
			// FieldDevice's BusAddress; any other address gets an error response.
			dtm.CommModule.BusAddress = "5";
			dtm.SetCommunication(parent);
			dtm.CommModule.ConnectRequest();
			Assert.True(frame.WaitFor("OnOnlineStateChanged(Device1,True)", 5000));
			// The channel's ConnectionResult is awaited on its own, so the test does not rely on
			// it arriving before the frame's event.
			Assert.True(System.Threading.SpinWait.SpinUntil(() => a.Heard.Count > 0, 5000));
			// Abort calls OnAbort on the test thread, and the test expects the channel's Abort
			// entry to be there right after, without waiting.
			parent.Abort();
			Assert.Equal(new[] { "Connected True", "Abort" }, a.Heard.ToArray());
			frame.ClearEvents();
			dtm.CommModule.ConnectRequest();
			Assert.True(frame.WaitFor("OnOnlineStateChanged(Device1,True)", 5000));
			dtm.CommModule.DisconnectRequest();
			Assert.True(System.Threading.SpinWait.SpinUntil(() => a.Heard.Contains("Connected False"), 5000));
			Assert.Equal(new[] { "Connected True", "Abort", "Connected True", "Connected False" }, a.Heard.ToArray());
		}

		[Fact]
		public void AGatewayForwardsTheParentsResponsesAndTransfersLikeADevice()
		{
			FdtFrame frame = new FdtFrame();
			GatewayDtm dtm = Host.ParametrisedDtm(frame, new GatewayDtm());
			dtm.CommModule.BusAddress = "5";
			dtm.SetCommunication(new ParentCommunication(CommunicationTests.Device()));
			Assert.True(dtm.UploadRequest("up-1", ""));
			// A second upload while up-1 is still running is expected to be refused.
			Assert.False(dtm.UploadRequest("up-2", ""));
			Assert.True(frame.WaitFor("OnUploadFinished(up-1,True)", 5000));
			// GatewayComm.OnTransactionResponse stored the device's Range in the business object.
			Assert.Equal("400", dtm.BOModule.GetValue("Range"));
			Assert.False(dtm.CancelAction("up-1"));
		}

		[Fact]
		public void ADeviceDtmWithoutOnlineDataForwardsTheParentsResponses()
		{
			FdtFrame frame = new FdtFrame();
			PlainDeviceDtm dtm = Host.ParametrisedDtm(frame, new PlainDeviceDtm());
			dtm.CommModule.BusAddress = "5";
			Assert.True(dtm.SetCommunication(new ParentCommunication(CommunicationTests.Device())));
			dtm.CommModule.ConnectRequest();
			// FdtFrame drops the progress title, so this matches a call for Device1 at 0 percent
			// with the bar hidden.
			Assert.True(frame.WaitFor("OnProgress(Device1,0,False)", 5000));
			// The test expects SampleComm's serial check to have run over the parent connection.
			Assert.Equal("SN-7", ((SampleComm)dtm.CommModule).ValidatedSerial);
		}
	}

	internal class TestChannel : CWChannel
	{
		/// <summary>
		/// Synchronized because the test thread reads it while responses from ParentCommunication
		/// arrive on thread-pool threads.
		/// </summary>
		public readonly ArrayList Heard = ArrayList.Synchronized(new ArrayList());
		public string Setting = "";

		public TestChannel(string name) : base(name)
		{
		}

		public override void ConnectionResult(bool bConnected) { Heard.Add("Connected " + bConnected); }
		public override void AbortAllCommLinks() { Heard.Add("Abort"); }
		public override void Release() { Heard.Add("Release"); }
		/// <summary>
		/// Reads the key that Save writes; a missing key leaves Setting null, since a Hashtable
		/// gives null for an absent key.
		/// </summary>
		public override void Load(Hashtable dict) { Setting = (string)dict["Channel." + ChannelName]; }
		public override void Save(ResXResourceWriter xmlres) { xmlres.AddResource("Channel." + ChannelName, Setting); }
	}

	internal class ChannelDtm : TestCommDtm
	{
		public ChannelDtm() : base(new StandaloneComm())
		{
		}

		protected override bool InitializeChannels(string deviceName)
		{
			AddChannel(new TestChannel("A"));
			AddChannel(new TestChannel("B"));
			return true;
		}
	}

	/// <summary>A gateway with two channels whose module reads the gateway's Range.</summary>
	internal class GatewayDtm : CWGatewayDTM
	{
		public GatewayDtm()
		{
			InitializeComponents(new GatewayComm(), new SampleBusinessObject());
		}

		protected override bool InitializeChannels(string deviceName)
		{
			AddChannel(new TestChannel("A"));
			return true;
		}

		protected override void HandleIDtmInformation_GetInformation(ref InformationInfo DtmInfo)
		{
			DtmInfo.Initialize("Test gateway", "Tests", DTMACCESS.DTMACC_READ, "1.0", DateTime.Today);
		}

		protected override bool CalculateParameters(ref ParameterInfo ParameterInfo)
		{
			return true;
		}
	}

	internal class GatewayComm : CWBaseGatewayComm
	{
		protected override string ProtocolId
		{
			get { return "GENERIC"; }
		}

		public override bool GetValidationTransactions(ref TransactionQueue TValidation, ref ITransactionCallback TCallback)
		{
			return false;
		}

		public override void GetUploadTransactions(string strInvokeId, ref TransactionQueue TUpload, ref ITransactionCallback TCallback)
		{
			// One read of Range on the open reference; ParentCommunication answers with a
			// TransactionResponse carrying the device's value.
			TUpload.Enqueue(new BaseTransactionInfo("<FDT><TransactionRequest communicationReference=\"" + CommunicationReference + "\" read=\"Range\"/></FDT>", null));
		}

		public override void GetDownloadTransactions(string strInvokeId, ref TransactionQueue TDownload, ref ITransactionCallback TCallback)
		{
		}

		public override void OnTransactionResponse(BaseTransactionInfo TInfo)
		{
			XmlDocument response = new XmlDocument();
			response.LoadXml(TInfo.FieldbusFrameResponse);
			// The FirstChild of the FDT root is the TransactionResponse element, so a response
			// with value 400 sets Range to 400.
			DTMModule.BOModule.SetValue("Range", ((XmlElement)response.DocumentElement.FirstChild).GetAttribute("value"));
		}
	}

	/// <summary>A device DTM without online parameters, on the sample's communication module.</summary>
	internal class PlainDeviceDtm : CWDeviceDTMWithoutOnlineDataDTM
	{
		public PlainDeviceDtm()
		{
			InitializeComponents(new SampleComm(), new SampleBusinessObject());
		}

		protected override void HandleIDtmInformation_GetInformation(ref InformationInfo DtmInfo)
		{
			DtmInfo.Initialize("Plain device", "Tests", DTMACCESS.DTMACC_READ, "1.0", DateTime.Today);
		}

		protected override bool CalculateParameters(ref ParameterInfo ParameterInfo)
		{
			return true;
		}
	}
}
