/*
 * Drives one SampleDeviceDtm through its life on an FdtFrame and prints each call's result,
 * followed by the frame events recorded since the previous print. The DTM is registered,
 * initialised, configured and queried. Its parameters are then written, saved and loaded into a
 * second DTM, and it goes online to a FieldDevice to validate, upload and download. Finally its
 * communication and the DTM itself are released. After each call whose result arrives as an event,
 * the program waits on the frame for that event text. The exit code reports only whether the final
 * release event came in time.
 */
using System;
using FdtHost;
using Jigfdt.COMInterop;

namespace Example
{
	/// <summary>
	/// Plays the FDT frame with the stand-ins of stubs/: hosts the sample DTM and runs it through
	/// its life, printing what each call returned and the events the frame received.
	/// </summary>
	public static class Program
	{
		private const string UserInfo = "<?xml version=\"1.0\"?><FDT xmlns=\"x-schema:FDTUserInformationSchema.xml\"><FDTUserInformation userName=\"Engineer\" userLevel=\"planningEngineer\"/></FDT>";
		private const string FunctionCall = "<?xml version=\"1.0\"?><FDT xmlns=\"x-schema:DTMFunctionCallSchema.xml\" xmlns:func=\"x-schema:DTMFunctionsSchema.xml\"><FDTFunctionCall func:functionId=\"2\"/></FDT>";
		private const string OperationState = "<?xml version=\"1.0\"?><FDT xmlns=\"x-schema:DTMOperationStateSchema.xml\"><OperationState operationPhase=\"engineering\"/></FDT>";

		private static FdtFrame _Frame = new FdtFrame();
		/// <summary>
		/// Count of frame events already printed. Print advances it so each event appears once,
		/// under the first call printed after the event was recorded.
		/// </summary>
		private static int _Printed;

		public static int Main()
		{
			SampleDeviceDtm dtm = new SampleDeviceDtm();
			_Frame.AddDtm("Device1", dtm, null);

			((UCOMIPersistStreamInit)dtm).InitNew();
			// The DTM gets the name "Device1", the name it was added to the frame under. The event
			// texts waited for below carry this name.
			Print("Environment", dtm.Environment("Device1", _Frame));
			Print("InitNew", dtm.InitNew(SampleDeviceDtm.DeviceType));
			Print("State", dtm.CurrentState);
			Print("Config", dtm.Config(UserInfo));
			Print("GetInformation", dtm.GetInformation());
			Print("GetFunctions", dtm.GetFunctions(OperationState));
			Print("GetActiveXProgId", dtm.GetActiveXProgId(FunctionCall));

			Print("SetParameters", dtm.SetParameters("", "<?xml version=\"1.0\"?><FDT xmlns=\"x-schema:DTMParameterSchema.xml\"><DtmDevice tag=\"PT-101\"/><DtmVariables><DtmVariable name=\"Range\" value=\"250\"/><DtmVariable name=\"Unit\" value=\"mbar\"/></DtmVariables></FDT>"));
			_Frame.WaitFor("UnlockDataSet", 5000);
			Print("GetParameters", dtm.GetParameters(""));
			// Save writes into an in-memory stream. Its bytes seed a second stream so that a fresh
			// DTM loads exactly what was saved.
			ComStream stream = new ComStream();
			dtm.Save(stream, true);
			SampleDeviceDtm copy = new SampleDeviceDtm();
			copy.Load(new ComStream(stream.ToArray()));
			// The copy's state is printed before and after Environment, so the line shows what
			// Environment alone changes. The copy gets its own new frame.
			Print("Loaded copy", copy.CurrentState + ", environment " + copy.Environment("Device2", new FdtFrame()) + ", " + copy.CurrentState + ", Range=" + copy.BOModule.GetValue("Range") + " Unit=" + copy.BOModule.GetValue("Unit") + " tag=" + copy.Parameter.Tag);

			// The device's address "5" is the bus address given to the comm module below.
			// Validation reads Serial from this memory, and the upload reads the dataset's
			// variables, Range and Unit.
			FieldDevice device = new FieldDevice("5");
			device.Memory["Serial"] = "SN-0042";
			device.Memory["Range"] = "400";
			device.Memory["Unit"] = "psi";
			dtm.CommModule.BusAddress = "5";
			Print("SetCommunication", dtm.SetCommunication(new ParentCommunication(device)));
			Print("Connect", dtm.CommModule.ConnectRequest());
			_Frame.WaitFor("OnOnlineStateChanged(Device1,True)", 5000);
			_Frame.WaitFor("OnProgress(Device1,0,False)", 5000);
			Print("Validated serial", ((SampleComm)dtm.CommModule).ValidatedSerial);
			Print("UploadRequest", dtm.UploadRequest("upload-1", ""));
			_Frame.WaitFor("OnUploadFinished", 5000);
			Print("Uploaded", "Range=" + dtm.BOModule.GetValue("Range") + " Unit=" + dtm.BOModule.GetValue("Unit"));
			// The download writes every dataset variable's current value. This change is therefore
			// what the device memory shows afterwards.
			dtm.BOModule.SetValue("Range", "300");
			Print("DownloadRequest", dtm.DownloadRequest("download-1", ""));
			_Frame.WaitFor("OnDownloadFinished", 5000);
			Print("Device after download", "Range=" + device.Memory["Range"]);
			Print("Disconnect", dtm.CommModule.DisconnectRequest());
			_Frame.WaitFor("OnOnlineStateChanged(Device1,False)", 5000);
			// The communication is released in two steps: prepare, wait for the frame to hear it
			// is prepared, then release.
			Print("PrepareToReleaseCommunication", dtm.PrepareToReleaseCommunication());
			_Frame.WaitFor("OnPreparedToReleaseCommunication", 5000);
			Print("ReleaseCommunication", dtm.ReleaseCommunication());

			Print("PrepareToRelease", dtm.PrepareToRelease());
			// The longest wait in the run; its result alone decides the exit code.
			bool released = _Frame.WaitFor("OnPreparedToRelease(", 10000);
			Print("State", dtm.CurrentState);
			return released ? 0 : 1;
		}

		/// <summary>
		/// Prints the result, then the new frame events in the order the frame recorded them.
		/// </summary>
		private static void Print(string call, object result)
		{
			Console.WriteLine(call + ": " + result);
			string[] events = _Frame.Events;
			for (; _Printed < events.Length; _Printed++)
			{
				Console.WriteLine("    frame event " + events[_Printed]);
			}
		}
	}
}
