/*
 * Helpers that drive a DTM through the calls a frame makes. The DTM is registered with the
 * FdtFrame, its stream persistence is initialised, the environment is handed over, and then
 * InitNew runs with the sample device type. ParametrisedDtm then adds Config with
 * planning-engineer user information. TestCommDtm is a minimal communication DTM built around
 * whatever communication module it is given.
 */
using System;
using CyleNor;
using Example;
using FdtHost;
using Jigfdt.COMInterop;

namespace CyleNor.Tests
{
	/// <summary>Brings a DTM into a state the way a frame does.</summary>
	internal static class Host
	{
		public static string UserInfo(string level)
		{
			// Builds the user information document that Config reads. The level is inserted as
			// given, so callers pass level names such as "maintenance" or "observer".
			return "<?xml version=\"1.0\"?><FDT xmlns=\"x-schema:FDTUserInformationSchema.xml\"><FDTUserInformation userName=\"Test\" userLevel=\"" + level + "\"/></FDT>";
		}

		public static SampleDeviceDtm NewDtm(FdtFrame frame)
		{
			return NewDtm(frame, new SampleDeviceDtm());
		}

		public static T NewDtm<T>(FdtFrame frame, T dtm, string systemTag = "Device1", string parentTag = null) where T : CWBaseDTM
		{
			// Steps follow the order a frame uses: AddDtm, InitNew of the stream interface,
			// Environment, then InitNew with the device type. LifecycleTests expects
			// State_CONFIGURED afterwards.
			frame.AddDtm(systemTag, dtm, parentTag);
			((UCOMIPersistStreamInit)dtm).InitNew();
			dtm.Environment(systemTag, frame);
			dtm.InitNew(SampleDeviceDtm.DeviceType);
			return dtm;
		}

		public static SampleDeviceDtm ParametrisedDtm(FdtFrame frame)
		{
			return ParametrisedDtm(frame, new SampleDeviceDtm());
		}

		public static T ParametrisedDtm<T>(FdtFrame frame, T dtm, string systemTag = "Device1", string parentTag = null) where T : CWBaseDTM
		{
			NewDtm(frame, dtm, systemTag, parentTag);
			// Config moves the DTM from CONFIGURED to PARAMETRISED. The planning-engineer level is
			// what lets later tests change and transfer parameters.
			dtm.Config(UserInfo("planningEngineer"));
			return dtm;
		}
	}

	/// <summary>A communication DTM of the tests, with the communication module it is given.</summary>
	internal class TestCommDtm : CWCommDTM
	{
		public TestCommDtm(CWBaseComm commModule)
		{
			InitializeComponents(commModule, new SampleBusinessObject());
		}

		protected override void HandleIDtmInformation_GetInformation(ref InformationInfo DtmInfo)
		{
			// The information is read-only access, version 1.0, dated today.
			DtmInfo.Initialize("Test communication DTM", "Tests", ZenbeFen.BaseDefinitions.DTMACCESS.DTMACC_READ, "1.0", DateTime.Today);
		}

		protected override bool CalculateParameters(ref ParameterInfo ParameterInfo)
		{
			// Always succeeds: the test DTM derives no parameters.
			return true;
		}
	}
}
