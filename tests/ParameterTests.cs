/*
 * Tests of the DTM's dataset: GetParameters and SetParameters with DTMParameterSchema documents,
 * the frame's dataset lock and imports from other DTMs. They also cover persistence through COM
 * streams, property bags, a ResX payload, component data, and export and import. Parameters builds
 * the document that SetParameters and OnParameterChanged read. Reloaded loads saved bytes into a
 * fresh SampleDeviceDtm placed as Device2 in a new frame.
 */
using System;
using System.IO;
using System.Resources;
using System.Text;
using CyleNor;
using Example;
using FdtHost;
using Jigfdt.COMInterop;
using Xunit;
using ZenbeFen.BaseDefinitions;

namespace CyleNor.Tests
{
	public class ParameterTests
	{
		internal static string Parameters(string tag, string range)
		{
			// Tag and range are inserted as given, and Unit is always mbar.
			return "<?xml version=\"1.0\"?><FDT xmlns=\"x-schema:DTMParameterSchema.xml\"><DtmDevice tag=\"" + tag + "\"/><DtmVariables><DtmVariable name=\"Range\" value=\"" + range + "\"/><DtmVariable name=\"Unit\" value=\"mbar\"/></DtmVariables></FDT>";
		}

		[Fact]
		public void GetParametersHoldsDeviceTypeTagStatesAndVariables()
		{
			SampleDeviceDtm dtm = Host.ParametrisedDtm(new FdtFrame());
			// Setting Parameter.Tag directly is reflected in the document. A parametrised DTM that
			// has made no transfer reports STATE_DATASET_NONE.
			dtm.Parameter.Tag = "PT-1";
			XmlSeeker parameters = new XmlSeeker(dtm.GetParameters(""));
			Assert.Equal("GENERIC", parameters.SelectSingleNode("//x:FDT/fdt:DtmDeviceType/fdt:BusCategories/fdt:BusCategory/@busCategory").Value);
			Assert.Equal("PT-1", parameters.SelectSingleNode("//x:FDT/x:DtmDevice/@tag").Value);
			Assert.Equal("STATE_DATASET_NONE", parameters.SelectSingleNode("//x:FDT/x:DtmDevice/@dataSetState").Value);
			Assert.Equal("100", parameters.SelectSingleNode("//x:DtmVariables/x:DtmVariable[@name='Range']/@value").Value);
		}

		[Fact]
		public void SetParametersOfUnsavedDataSavesBeforeTheLockIsReturned()
		{
			FdtFrame frame = new FdtFrame();
			SampleDeviceDtm dtm = Host.ParametrisedDtm(frame);
			Assert.True(dtm.SetParameters("", Parameters("PT-2", "250")));
			Assert.True(frame.WaitFor("UnlockDataSet(Device1)", 5000));
			// Changing unsaved data is saved while the lock is held, so the frame sees Lock,
			// SaveRequest, OnParameterChanged and Unlock in that order. The filter drops
			// OnFunctionChanged from the comparison.
			Assert.Equal(new[] { "LockDataSet(Device1)", "SaveRequest(Device1)", "OnParameterChanged(Device1)", "UnlockDataSet(Device1)" }, Array.FindAll(frame.Events, e => !e.StartsWith("OnFunctionChanged")));
			Assert.Equal("250", dtm.BOModule.GetValue("Range"));
			Assert.Equal("PT-2", dtm.Parameter.Tag);
			Assert.Equal(STORAGE_STATE.STORAGE_STATE_UPDATED, dtm.Parameter.StorageState);
			Assert.False(dtm.HasDatasetLock);

			frame.ClearEvents();
			// The same document a second time changes nothing. Only the lock is taken and
			// returned, and that happens before SetParameters returns, so no WaitFor is needed.
			Assert.True(dtm.SetParameters("", Parameters("PT-2", "250")));
			Assert.Equal(new[] { "LockDataSet(Device1)", "UnlockDataSet(Device1)" }, frame.Events);

			frame.ClearEvents();
			// A changed tag alone counts as a change and leads to another SaveRequest.
			Assert.True(dtm.SetParameters("", Parameters("PT-3", "250")));
			Assert.True(frame.WaitFor("UnlockDataSet(Device1)", 5000));
			Assert.Contains("SaveRequest(Device1)", frame.Events);
		}

		[Fact]
		public void SetParametersIsRefusedForAnObserverAndReportsADocumentWithoutVariables()
		{
			FdtFrame frame = new FdtFrame();
			SampleDeviceDtm dtm = Host.ParametrisedDtm(frame);
			// A document without DtmVariables is refused, with the error message shown. An
			// observer's SetParameters is refused too, and Range keeps its default 100.
			Assert.False(dtm.SetParameters("", "<?xml version=\"1.0\"?><FDT xmlns=\"x-schema:DTMParameterSchema.xml\"><DtmDevice tag=\"T\"/></FDT>"));
			Assert.Contains("OnErrorMessage(Device1,SetParameters: No data could be read from Parameters document.)", frame.Events);

			SampleDeviceDtm observer = Host.NewDtm(new FdtFrame());
			observer.Config(Host.UserInfo("observer"));
			Assert.False(observer.SetParameters("", Parameters("T", "1")));
			Assert.Equal("100", observer.BOModule.GetValue("Range"));
		}

		[Fact]
		public void TheDatasetIsReadOnlyWhileAnotherHoldsTheLock()
		{
			FdtFrame frame = new FdtFrame();
			SampleDeviceDtm dtm = Host.ParametrisedDtm(frame);
			// A lock held by another DTM makes IsDatasetLocked true. Both BOModule.SetValue and
			// SetParameters then fail until the lock is returned.
			dtm.OnLockDataSet("Device1", "other");
			Assert.True(dtm.IsDatasetLocked);
			Assert.False(dtm.BOModule.SetValue("Range", "5"));
			Assert.False(dtm.SetParameters("", Parameters("T", "5")));

			Assert.True(dtm.OnUnlockDataSet("Device1", "other"));
			Assert.True(dtm.BOModule.SetValue("Range", "5"));

			// With ExportMode set to EXPORT_NEVER, OnUnlockDataSet returns false.
			dtm.Configuration.ExportMode = EXPORT.EXPORT_NEVER;
			dtm.OnLockDataSet("Device1", "other");
			Assert.False(dtm.OnUnlockDataSet("Device1", "other"));
		}

		[Fact]
		public void AnotherDtmsParameterChangeIsImported()
		{
			SampleDeviceDtm dtm = Host.ParametrisedDtm(new FdtFrame());
			// The parameter document from Device2 is imported as if it had been set locally.
			// OnChildParameterChanged is only called, with nothing asserted.
			dtm.OnParameterChanged("Device2", Parameters("PT-9", "77"));
			Assert.Equal("77", dtm.BOModule.GetValue("Range"));
			Assert.Equal("PT-9", dtm.Parameter.Tag);
			dtm.OnChildParameterChanged("Child1");
		}

		[Fact]
		public void ASavedDtmLoadsIntoANewInstanceWithTheSameData()
		{
			FdtFrame frame = new FdtFrame();
			SampleDeviceDtm dtm = Host.ParametrisedDtm(frame);
			dtm.SetParameters("", Parameters("PT-3", "333"));
			dtm.CommModule.BusAddress = "12";
			ComStream stream = new ComStream();
			long size;
			// GetSizeMax must equal the saved length, and the first four bytes are the ASCII
			// signature CW10.
			dtm.GetSizeMax(out size);
			dtm.Save(stream, true);
			byte[] saved = stream.ToArray();
			Assert.Equal("CW10", Encoding.ASCII.GetString(saved, 0, 4));
			Assert.Equal(size, saved.Length);

			// The reloaded copy is CONFIGURED and its dataset state is STATE_DATASET_CHANGED. The
			// device name, tag, device type version, bus address and Range all come back.
			SampleDeviceDtm copy = Reloaded(new ComStream(saved));
			Assert.Equal(FDT_STATE.State_CONFIGURED, copy.CurrentState);
			Assert.Equal("Sample Transmitter", copy.DtmDeviceName);
			Assert.Equal("PT-3", copy.Parameter.Tag);
			Assert.Equal("1.0", copy.DeviceTypeVersion);
			Assert.Equal(DATASET_STATE.STATE_DATASET_CHANGED, copy.Parameter.DataSetState);
			Assert.Equal("12", copy.CommModule.BusAddress);
			Assert.Equal("333", copy.BOModule.GetValue("Range"));
		}

		[Fact]
		public void ThePropertyBagAndAnUncompressedPayloadAlsoLoad()
		{
			SampleDeviceDtm dtm = Host.ParametrisedDtm(new FdtFrame());
			dtm.BOModule.SetValue("Unit", "kPa");
			PropertyBag bag = new PropertyBag();
			((UCOMIPersistPropertyBag)dtm).Save(bag, true, true);
			SampleDeviceDtm copy = new SampleDeviceDtm();
			((UCOMIPersistPropertyBag)copy).Load(bag, null);
			copy.Environment("Device2", new FdtFrame());
			Assert.Equal("kPa", copy.BOModule.GetValue("Unit"));

			// A stream holding only a ResX resource file with names prefixed _DTM_ and _BO_ also
			// loads. It sets the DTM's device name and the business object's Unit.
			MemoryStream resx = new MemoryStream();
			ResXResourceWriter writer = new ResXResourceWriter(resx);
			writer.AddResource("_DTM_DtmDeviceName", "Plain");
			writer.AddResource("_BO_Unit", "psi");
			writer.Close();
			SampleDeviceDtm plain = Reloaded(new ComStream(resx.ToArray()));
			Assert.Equal("Plain", plain.DtmDeviceName);
			Assert.Equal("psi", plain.BOModule.GetValue("Unit"));
		}

		[Fact]
		public void ComponentDataIsSavedWithTheDtm()
		{
			SampleDeviceDtm dtm = Host.ParametrisedDtm(new FdtFrame());
			// A component registered under the same name on both DTMs carries its data. The test
			// expects the bytes from GetPersistentData to reach SetPersistentData of the copy's
			// Notes component.
			dtm.Components.AddComponent("Notes", new NotesComponent { Data = new byte[] { 1, 2, 3 } });
			ComStream stream = new ComStream();
			dtm.Save(stream, true);
			SampleDeviceDtm copy = new SampleDeviceDtm();
			NotesComponent notes = new NotesComponent();
			copy.Components.AddComponent("Notes", notes);
			copy.Load(new ComStream(stream.ToArray()));
			Assert.Equal(new byte[] { 1, 2, 3 }, notes.Data);
		}

		[Fact]
		public void ExportAndImportCarryTheDataset()
		{
			SampleDeviceDtm dtm = Host.ParametrisedDtm(new FdtFrame());
			dtm.BOModule.SetValue("Range", "42");
			ComStream exported = new ComStream();
			// Export from a planning-engineer DTM succeeds. Import into another such DTM takes
			// Range 42 and leaves the storage state NONE.
			Assert.True(dtm.Export(exported));

			SampleDeviceDtm target = Host.ParametrisedDtm(new FdtFrame());
			Assert.True(target.Import(new ComStream(exported.ToArray())));
			Assert.Equal("42", target.BOModule.GetValue("Range"));
			Assert.Equal(STORAGE_STATE.STORAGE_STATE_NONE, target.Parameter.StorageState);

			SampleDeviceDtm observer = Host.NewDtm(new FdtFrame());
			// The DTM from Host.NewDtm has had no Config and refuses Import. After Config as
			// observer, Export and Import are both refused.
			Assert.False(observer.Import(new ComStream(exported.ToArray())));
			observer.Config(Host.UserInfo("observer"));
			Assert.False(observer.Export(new ComStream()));
			Assert.False(observer.Import(new ComStream(exported.ToArray())));
		}

		private static SampleDeviceDtm Reloaded(ComStream stream)
		{
			SampleDeviceDtm copy = new SampleDeviceDtm();
			// Load comes first, then the copy is placed in a new frame as Device2. InitNew is not
			// called.
			copy.Load(stream);
			copy.Environment("Device2", new FdtFrame());
			return copy;
		}
	}

	/// <summary>A component that keeps data of its own with the DTM.</summary>
	internal class NotesComponent : IComponent, ICompPersistency
	{
		/// <summary>
		/// The component's whole persistent state; it is handed out and replaced as the same array
		/// reference.
		/// </summary>
		public byte[] Data;

		/// <summary>
		/// The component needs nothing from the DTM, so initialisation is empty and release always
		/// succeeds.
		/// </summary>
		public void InitializeComponent(CWBaseDTM DTMModule, CWBaseComm CommModule, CWBaseBusinessObject BOModule, ZenbeFen.Tracer.CWTracer Tracer)
		{
		}

		public bool ReleaseComponent()
		{
			return true;
		}

		public byte[] GetPersistentData()
		{
			return Data;
		}

		public void SetPersistentData(byte[] baData)
		{
			Data = baData;
		}
	}
}
