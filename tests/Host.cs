using Example;
using FdtHost;
using Jigfdt.COMInterop;

namespace CyleNor.Tests
{
	/// <summary>Brings the sample DTM into a state the way a frame does.</summary>
	internal static class Host
	{
		public static string UserInfo(string level)
		{
			return "<?xml version=\"1.0\"?><FDT xmlns=\"x-schema:FDTUserInformationSchema.xml\"><FDTUserInformation userName=\"Test\" userLevel=\"" + level + "\"/></FDT>";
		}

		public static SampleDeviceDtm NewDtm(FdtFrame frame)
		{
			return NewDtm(frame, new SampleDeviceDtm());
		}

		public static SampleDeviceDtm NewDtm(FdtFrame frame, SampleDeviceDtm dtm)
		{
			frame.AddDtm("Device1", dtm, null);
			((UCOMIPersistStreamInit)dtm).InitNew();
			dtm.Environment("Device1", frame);
			dtm.InitNew(SampleDeviceDtm.DeviceType);
			return dtm;
		}

		public static SampleDeviceDtm ParametrisedDtm(FdtFrame frame)
		{
			return ParametrisedDtm(frame, new SampleDeviceDtm());
		}

		public static SampleDeviceDtm ParametrisedDtm(FdtFrame frame, SampleDeviceDtm dtm)
		{
			NewDtm(frame, dtm);
			dtm.Config(UserInfo("planningEngineer"));
			return dtm;
		}
	}
}
