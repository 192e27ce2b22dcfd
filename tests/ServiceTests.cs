/*
 * Tests of services around the DTM: the DDF dictionary and its Lookup over inter-module messaging,
 * dataset requests to a simulated device driver, licence status, and the limits an absent or
 * expired licence brings. They also cover COM registration in the Windows registry. Folder writes
 * path and content pairs into a random temp folder. Licensed gives a SampleDeviceDtm a
 * HandedLicense before it is parametrised. StatusLabels supplies the labels the licence status
 * text is built from.
 */
using System;
using System.IO;
using CyleNor;
using CyleNor.Helper;
using CyleNor.Localization;
using DeviceDriverAccess;
using Example;
using FdtHost;
using Microsoft.Win32;
using SDKTYPELIBLib;
using SDKTYPELIBLib.Extension.InterModuleCommunication;
using Xunit;
using ZenbeFen.BaseDefinitions;

namespace CyleNor.Tests
{
	public class ServiceTests
	{
		private static string Folder(params string[] files)
		{
			string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			// Arguments come in pairs of relative path and file text, and each file's folder is
			// created first.
			for (int i = 0; i < files.Length; i += 2)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, files[i])));
				File.WriteAllText(Path.Combine(folder, files[i]), files[i + 1]);
			}
			return folder;
		}

		[Fact]
		public void TheDictionaryLoadsStandardThenVendorThenDeviceTypeFiles()
		{
			SampleDeviceDtm dtm = Host.ParametrisedDtm(new FdtFrame());
			Assert.Equal("The connection to the device was aborted.", dtm.Dict("[OnAbort-is-called]"));
			// An unknown key is returned unchanged, brackets included.
			Assert.Equal("[Unknown-key]", dtm.Dict("[Unknown-key]"));

			// The standard file defines A and B, and the vendor file redefines B. A device-type
			// file sits under the device type name and version. B resolves to the vendor text.
			string folder = Folder("DTM-Dictionary.ddf", "[A]\nstandard A\n\n[B]\nstandard B\n",
				"DTM-Dictionary-Vendor.ddf", "[B]\nvendor B\n",
				"Sample Transmitter/1.0/DTM-Dictionary.ddf", "[Open]\n|en|Open|de|Oeffnen\n");
			DdfDictionary dictionary = new DdfDictionary(dtm.Tracer);
			dictionary.LoadDictionary(folder);
			Assert.Equal("standard A", dictionary.DictionaryLookup("[A]"));
			Assert.Equal("vendor B", dictionary.DictionaryLookup("[B]"));

			// Device-type entries hold |language|text pairs. The test expects the en text first
			// and, after SetLanguage(1031), the text marked de.
			dtm.Dictionary.LoadDeviceTypeDictionary(folder, dtm.ThisDeviceType);
			Assert.Equal("Open", dtm.Dict("[Open]"));
			dtm.SetLanguage(1031);
			Assert.Equal("Oeffnen", dtm.Dict("[Open]"));
		}

		[Fact]
		public void TheDictionaryAnswersLookupsFromOtherModules()
		{
			Host.ParametrisedDtm(new FdtFrame());
			SDKAsyncStatus status = new SDKAsyncStatus();
			// Another module sends Lookup to DtmDictionary. A string gets a string back with
			// status Finished. An object array gets a string array in which unknown keys are
			// unchanged. An int gets status Error with "Unknown input format".
			Assert.True(SDKInteractionController.SendMessage("Other", "DtmDictionary", "Lookup", "[OnAbort-is-called]", status));
			Assert.Equal("The connection to the device was aborted.", status.Result);
			Assert.Equal(enumSDKAsyncStatus.enSDKAsyncStatus_Finished, status.Status);

			status = new SDKAsyncStatus();
			SDKInteractionController.SendMessage("Other", "DtmDictionary", "Lookup", new object[] { "[x]", "[TriggerShutDownMessage]" }, status);
			Assert.Equal(new[] { "[x]", "Closing the DTM..." }, (string[])status.Result);

			status = new SDKAsyncStatus();
			SDKInteractionController.SendMessage("Other", "DtmDictionary", "Lookup", 5, status);
			Assert.Equal(enumSDKAsyncStatus.enSDKAsyncStatus_Error, status.Status);
			Assert.Equal("Unknown input format", status.ErrorInformation);

			status = new SDKAsyncStatus();
			// A broadcast Lookup leaves Result null.
			SDKInteractionController.Broadcast("Other", "Lookup", "[x]", status);
			Assert.Null(status.Result);
		}

		[Fact]
		public void ARequiredDatasetRequestWaitsUntilTheDriverHasInitialisedIt()
		{
			SampleDeviceDtm dtm = Host.NewDtm(new FdtFrame());
			// The driver built with true initialises a requested dataset, so RequestDataset(true)
			// returns Available. Its state flags accumulate, first current and then settings. A
			// driver built with false makes the result Unknown.
			SimulatedDeviceDriver driver = new SimulatedDeviceDriver(true);
			DeviceDriverHelper helper = new DeviceDriverHelper(dtm.Tracer, driver, new DeviceDriverDatasetRequestInfo(DATASET.CURRENT));
			Assert.Equal(DeviceDriverHelper.DatasetRequestResult.Available, helper.RequestDataset(true));
			Assert.Equal(HostTLOs.eDatasetInitializationState.CurrentDatasetInitialized, driver.State);

			DeviceDriverHelper settings = new DeviceDriverHelper(dtm.Tracer, driver, new DeviceDriverDatasetRequestInfo(DATASET.DATASET_ORIGINAL));
			Assert.Equal(DeviceDriverHelper.DatasetRequestResult.Available, settings.RequestDataset(true));
			Assert.Equal(HostTLOs.eDatasetInitializationState.CurrentDatasetInitialized | HostTLOs.eDatasetInitializationState.SettingsDatasetInitialized, driver.State);

			DeviceDriverHelper without = new DeviceDriverHelper(dtm.Tracer, new SimulatedDeviceDriver(false), new DeviceDriverDatasetRequestInfo(DATASET.CURRENT));
			Assert.Equal(DeviceDriverHelper.DatasetRequestResult.Unknown, without.RequestDataset(true));
		}

		[Fact]
		public void TheLicenceStatusIsComputedAndShown()
		{
			// Without a licence the status is NONE. DefaultLicense, TestLicense and OnlineLicense
			// each map to their own status.
			Assert.Equal(enumLicenseStatus.LICENSE_STATUS_NONE, Host.ParametrisedDtm(new FdtFrame()).GetLicenseStatus());
			Assert.Equal(enumLicenseStatus.LICENSE_STATUS_DEFAULT, Licensed(new HandedLicense { DefaultLicense = true }).GetLicenseStatus());
			Assert.Equal(enumLicenseStatus.LICENSE_STATUS_TEST, Licensed(new HandedLicense { TestLicense = true }).GetLicenseStatus());
			Assert.Equal(enumLicenseStatus.LICENSE_STATUS_ONLINE, Licensed(new HandedLicense { OnlineLicense = true }).GetLicenseStatus());

			SampleDeviceDtm evaluation = new SampleDeviceDtm();
			// EvaluationPeriod 5 gives EVALUATION. StatusLabels returns "{0} days left" for the
			// format label, so the text shown is "5 days left", and the user level stays planning
			// engineer.
			evaluation.License = new HandedLicense { EvaluationPeriod = 5 };
			Host.NewDtm(new FdtFrame(), evaluation).Resource.SetResourceManager(new StatusLabels());
			evaluation.Config(Host.UserInfo("planningEngineer"));
			Assert.Equal(enumLicenseStatus.LICENSE_STATUS_EVALUATION, evaluation.GetLicenseStatus());
			Assert.Equal("5 days left", evaluation.LicenseStatus.DisplayedText);
			Assert.Equal(USERLEVEL.USERLEVEL_PLANNINGENGINEER, evaluation.UserInfo.UserLevel);
		}

		[Fact]
		public void AnExpiredEvaluationRestrictsTheUserToObserver()
		{
			// EvaluationPeriod 0 shows "expired" and holds the user at observer, yet SetParameters
			// still returns true.
			SampleDeviceDtm expired = Licensed(new HandedLicense { EvaluationPeriod = 0 });
			expired.Resource.SetResourceManager(new StatusLabels());
			expired.SetLanguage(1033);
			Assert.Equal("expired", expired.LicenseStatus.DisplayedText);
			Assert.Equal(USERLEVEL.USERLEVEL_OBSERVER, expired.UserInfo.UserLevel);
			Assert.True(expired.SetParameters("", ParameterTests.Parameters("T", "9")));
		}

		[Fact]
		public void OperationsWithoutLicenceAreRefused()
		{
			FdtFrame frame = new FdtFrame();
			// A HandedLicense with every flag false refuses SetCommunication. The changed Range
			// does not reach a loaded copy, which keeps the default 100.
			SampleDeviceDtm dtm = Licensed(new HandedLicense(), frame);
			Assert.False(dtm.SetCommunication(new ParentCommunication(CommunicationTests.Device())));
			dtm.BOModule.SetValue("Range", "1");
			ComStream stream = new ComStream();
			dtm.Save(stream, true);
			SampleDeviceDtm copy = new SampleDeviceDtm();
			copy.Load(new ComStream(stream.ToArray()));
			Assert.Equal("100", copy.BOModule.GetValue("Range"));

			FdtFrame frame2 = new FdtFrame();
			LicenceCheckingDtm unlicensed = new LicenceCheckingDtm();
			unlicensed.License = new HandedLicense { IsLicensed = false };
			// CheckLicense returns false here, so NewDtm reports an error naming the device type
			// and Config fails, while PrepareToRelease still succeeds.
			Host.NewDtm(frame2, unlicensed);
			Assert.Contains("OnErrorMessage(Device1,No valid licence to use this DTM: Sample Transmitter)", frame2.Events);
			Assert.False(unlicensed.Config(Host.UserInfo("operator")));
			Assert.True(unlicensed.PrepareToRelease());
			Assert.True(frame2.WaitFor("OnPreparedToRelease(Device1)", 5000));
		}

		[Fact]
		public void RegistrationWritesAndRemovesItsKeys()
		{
			// A fresh upper-case GUID is used, and its Implemented Categories key and Component
			// Categories exist before registering. The CLSID tree is removed in finally even when
			// an assertion fails.
			string classId = Guid.NewGuid().ToString().ToUpper();
			Registry.ClassesRoot.CreateSubKey("CLSID\\{" + classId + "}\\Implemented Categories").Close();
			Registry.ClassesRoot.CreateSubKey("Component Categories").Close();
			string wrapperKey = "SOFTWARE\\CyleNorTests\\" + classId;
			try
			{
				LicenceCheckingDtm.Register(classId, wrapperKey);
				using (RegistryKey category = Registry.ClassesRoot.OpenSubKey("CLSID\\{" + classId + "}\\Implemented Categories\\{036D1490-387B-11D4-86E1-00E0987270B9}"))
				{
					Assert.NotNull(category);
				}
				using (RegistryKey device = Registry.ClassesRoot.OpenSubKey("Component Categories\\{036D1491-387B-11D4-86E1-00E0987270B9}"))
				{
					// The device category key is expected to hold "FDT DTM Device" under the value
					// name 409.
					Assert.Equal("FDT DTM Device", device.GetValue("409"));
				}
				using (RegistryKey wrapper = Registry.LocalMachine.OpenSubKey(wrapperKey))
				{
					Assert.Equal("Sample", wrapper.GetValue("Family"));
					// RegisterWrapperData writes the family and main library under the wrapper key
					// in LocalMachine.
					Assert.Equal("Example.exe", wrapper.GetValue("MainLib"));
				}

				// Unregistering removes the implemented category and the whole wrapper key.
				LicenceCheckingDtm.Unregister(classId, wrapperKey);
				Assert.Null(Registry.ClassesRoot.OpenSubKey("CLSID\\{" + classId + "}\\Implemented Categories\\{036D1490-387B-11D4-86E1-00E0987270B9}"));
				Assert.Null(Registry.LocalMachine.OpenSubKey(wrapperKey));
			}
			finally
			{
				Registry.ClassesRoot.DeleteSubKeyTree("CLSID\\{" + classId + "}", false);
			}
		}

		private static SampleDeviceDtm Licensed(HandedLicense license, FdtFrame frame = null)
		{
			SampleDeviceDtm dtm = new SampleDeviceDtm();
			dtm.License = license;
			// The licence is set before Environment and Config run, so it is in place for every
			// step of the frame sequence.
			return Host.ParametrisedDtm(frame ?? new FdtFrame(), dtm);
		}

		private class StatusLabels : ICompResource
		{
			public string GetResourceLabel(string strScope, string strObjectName, DATASET dataset)
			{
				// Only the evaluation format label contains a {0} placeholder; every other name
				// maps to "expired".
				return strObjectName == "__EVALUATION_LICENSE_STATUS_LABEL_FORMAT" ? "{0} days left" : "expired";
			}
			/// <summary>
			/// The remaining members all return null.
			/// </summary>
			public string GetResourceDescription(string strScope, string strObjectName, DATASET dataset) { return null; }
			public string GetResourceEnumItem(string strScope, string strObjectName, uint iIndex, DATASET dataset) { return null; }
			public string[] GetRootMenus(string strScope, DATASET dataset) { return null; }
			public string[,] GetMenuElements(string strScope, string strMenuName, DATASET dataset) { return null; }
			public int[] GetEnumItems(string strObjectName, DATASET dataset) { return null; }
			public string GetPrintModuleReference(int FunctionID, DATASET dataset) { return null; }
		}
	}

	/// <summary>A DTM that checks its licence at instantiation and registers itself.</summary>
	internal class LicenceCheckingDtm : SampleDeviceDtm
	{
		protected override bool CheckLicense(string DtmDeviceName)
		{
			// A null License passes; otherwise IsLicensed decides.
			return License == null || License.IsLicensed;
		}

		public static void Register(string classId, string wrapperKey)
		{
			// Calls RegisterAll with an empty first argument and the class id, then writes Family
			// "Sample" and MainLib "Example.exe" under the wrapper key.
			RegisterAll("", classId);
			RegisterWrapperData(wrapperKey, "Sample", "Example.exe");
		}

		public static void Unregister(string classId, string wrapperKey)
		{
			// Mirrors Register: removes the categories for the class id, then the wrapper data.
			UnregisterAll("", classId);
			UnregisterWrapperData(wrapperKey);
		}
	}
}
