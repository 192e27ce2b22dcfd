/*
 * xUnit tests of the DTM life cycle through FdtFrame. They cover creation and environment, Config
 * with user information and GetInformation. They also cover the release and delete preparation
 * with open GUIs and unsaved data, tracing controlled by DebugCfg.xml, and the ordering of the job
 * manager's queue. Frame callbacks that arrive asynchronously are awaited with WaitFor and a 5000
 * ms limit.
 */
using System.IO;
using System.Threading;
using CyleNor;
using Example;
using FdtHost;
using Jigfdt.COMInterop;
using Xunit;
using ZenbeFen.BaseDefinitions;
using ZenbeFen.JobManager;

namespace CyleNor.Tests
{
	public class LifecycleTests
	{
		[Fact]
		public void NewDtmIsConfiguredWithTheDeviceTypesNameAndAnObserver()
		{
			FdtFrame frame = new FdtFrame();
			SampleDeviceDtm dtm = Host.NewDtm(frame);
			// Host.NewDtm stops after InitNew. So the state is CONFIGURED, Range holds the device
			// type's default 100, and with no Config yet the user level is observer.
			Assert.Equal(FDT_STATE.State_CONFIGURED, dtm.CurrentState);
			Assert.Equal("Sample Transmitter", dtm.DtmDeviceName);
			Assert.Equal("100", dtm.BOModule.GetValue("Range"));
			Assert.Equal(USERLEVEL.USERLEVEL_OBSERVER, dtm.UserInfo.UserLevel);
		}

		[Fact]
		public void EnvironmentWithoutSystemTagOrContainerIsRefused()
		{
			SampleDeviceDtm dtm = new SampleDeviceDtm();
			((UCOMIPersistStreamInit)dtm).InitNew();
			// An empty system tag and a null container each make Environment return false. In both
			// cases the DTM stays in State_FREE.
			Assert.False(dtm.Environment("", new FdtFrame()));
			Assert.False(dtm.Environment("Device1", null));
			Assert.Equal(FDT_STATE.State_FREE, dtm.CurrentState);
		}

		[Fact]
		public void ConfigTakesTheUserLevelAndTellsTheFrame()
		{
			FdtFrame frame = new FdtFrame();
			SampleDeviceDtm dtm = Host.NewDtm(frame);
			// Valid user information moves CONFIGURED to PARAMETRISED, stores the level and raises
			// OnFunctionChanged for the DTM's tag.
			Assert.True(dtm.Config(Host.UserInfo("maintenance")));
			Assert.Equal(FDT_STATE.State_PARAMETRISED, dtm.CurrentState);
			Assert.Equal(USERLEVEL.USERLEVEL_MAINTENANCE, dtm.UserInfo.UserLevel);
			Assert.Contains("OnFunctionChanged(Device1)", frame.Events);
		}

		[Fact]
		public void MalformedUserInformationIsRefusedAndTheStateStays()
		{
			SampleDeviceDtm dtm = Host.NewDtm(new FdtFrame());
			// An unknown userLevel value and text that is not XML both make Config return false,
			// and the state stays CONFIGURED.
			Assert.False(dtm.Config("<FDT><FDTUserInformation userLevel=\"king\"/></FDT>"));
			Assert.False(dtm.Config("no xml"));
			Assert.Equal(FDT_STATE.State_CONFIGURED, dtm.CurrentState);
		}

		[Fact]
		public void GetInformationDescribesTheDtmAndItsDeviceTypes()
		{
			// XmlSeeker resolves the prefixes x and fdt. The checks cover the FDT minor version 2,
			// the DTM name, writeAccess 1 and the name of the first device type.
			XmlSeeker info = new XmlSeeker(Host.NewDtm(new FdtFrame()).GetInformation());
			Assert.Equal("2", info.SelectSingleNode("//x:FDT/x:DtmInfo/x:FDTVersion/@minor").Value);
			Assert.Equal("Sample DTM", info.SelectSingleNode("//x:FDT/x:DtmInfo/fdt:VersionInformation/@name").Value);
			Assert.Equal("1", info.SelectSingleNode("//x:FDT/x:DtmInfo/fdt:VersionInformation/@writeAccess").Value);
			Assert.Equal("Sample Transmitter", info.SelectSingleNode("//x:FDT/x:DtmInfo/x:DtmDeviceTypes/fdt:DtmDeviceType/fdt:VersionInformation/@name").Value);
		}

		[Fact]
		public void PrepareToReleaseReleasesTheDtmOnce()
		{
			FdtFrame frame = new FdtFrame();
			SampleDeviceDtm dtm = Host.ParametrisedDtm(frame);
			// OnPreparedToRelease arrives asynchronously, hence the WaitFor. A second
			// PrepareToRelease on a released DTM returns false.
			Assert.True(dtm.PrepareToRelease());
			Assert.True(frame.WaitFor("OnPreparedToRelease(Device1)", 5000));
			Assert.Equal(FDT_STATE.State_RELEASED, dtm.CurrentState);
			Assert.False(dtm.PrepareToRelease());

			// a DTM that never made its component manager is released at once
			FdtFrame frame2 = new FdtFrame();
			TestCommDtm bare = Host.ParametrisedDtm(frame2, new TestCommDtm(new StandaloneComm()));
			// The only extra check on this path is that no OnErrorMessage event is raised.
			Assert.True(bare.PrepareToRelease());
			Assert.True(frame2.WaitFor("OnPreparedToRelease(Device1)", 5000));
			Assert.DoesNotContain(frame2.Events, e => e.StartsWith("OnErrorMessage"));
		}

		[Fact]
		public void PrepareToReleaseClosesOpenGuisAndSavesUnsavedDataFirst()
		{
			FdtFrame frame = new FdtFrame();
			SampleDeviceDtm dtm = Host.ParametrisedDtm(frame);
			SampleGuiComponent gui = (SampleGuiComponent)dtm.Components.GetComponent("Gui");
			// Both the open GUI and the changed Range must be dealt with before
			// OnPreparedToRelease. The GUI component ends with no open modules, and the frame
			// holds stored data for Device1.
			Assert.True(frame.OpenGui(dtm, SampleGuiComponent.SettingsId, "gui-1"));
			dtm.BOModule.SetValue("Range", "7");
			Assert.True(dtm.PrepareToRelease());
			Assert.True(frame.WaitFor("OnPreparedToRelease(Device1)", 5000));
			Assert.Empty(gui.OpenModules);
			Assert.NotNull(frame.Stored("Device1"));
		}

		[Fact]
		public void PrepareToDeleteIsRefusedWhileAGuiIsOpen()
		{
			FdtFrame frame = new FdtFrame();
			SampleDeviceDtm dtm = Host.ParametrisedDtm(frame);
			frame.OpenGui(dtm, SampleGuiComponent.SettingsId, "gui-1");
			// While a GUI is open, PrepareToDelete returns false. After CloseGui it succeeds and
			// the state becomes State_PARAMETRISE_RELEASEABLE.
			Assert.False(dtm.PrepareToDelete());
			frame.CloseGui(dtm, SampleGuiComponent.SettingsId, "gui-1");
			Assert.True(dtm.PrepareToDelete());
			Assert.Equal(FDT_STATE.State_PARAMETRISE_RELEASEABLE, dtm.CurrentState);
		}

		[Fact]
		public void TraceLinesAreWrittenWhenDebugCfgEnablesThem()
		{
			string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(folder);
			// With no DebugCfg.xml in the folder, Trace writes nothing but Error still reaches the
			// tracer's log file.
			ZenbeFen.Tracer.CWTracer off = new ZenbeFen.Tracer.CWTracer();
			off.Initialize("Off", Path.Combine(folder, "DebugCfg.xml"));
			off.Trace(ZenbeFen.Tracer.TRACE_MODULE.CW_DTM, ZenbeFen.Tracer.TRACE_LEVEL.TL_NORMAL, "hidden");
			off.Error(ZenbeFen.Tracer.TRACE_MODULE.CW_DTM, ZenbeFen.Tracer.TRACE_LEVEL.TL_NORMAL, "always");
			Assert.DoesNotContain("hidden", File.ReadAllText(off.LogFile));
			Assert.Contains("always", File.ReadAllText(off.LogFile));

			// The config enables tracing at TL_NORMAL into on.log. A TL_VERBOSE line is dropped,
			// and the JobManagerLogger warning appears as an ERR line under TRC_JOBMANAGER.
			// OutCallPre and OutCallPost write the outgoing call with "->" and its return value
			// with "<-".
			File.WriteAllText(Path.Combine(folder, "DebugCfg.xml"), "<DebugCfg enabled=\"true\" level=\"TL_NORMAL\" file=\"on.log\"/>");
			ZenbeFen.Tracer.CWTracer on = new ZenbeFen.Tracer.CWTracer();
			on.Initialize("On", Path.Combine(folder, "DebugCfg.xml"));
			on.Trace(ZenbeFen.Tracer.TRACE_MODULE.CW_DTM, ZenbeFen.Tracer.TRACE_LEVEL.TL_NORMAL, "shown");
			on.Trace(ZenbeFen.Tracer.TRACE_MODULE.CW_DTM, ZenbeFen.Tracer.TRACE_LEVEL.TL_VERBOSE, "too deep");
			new JobManagerLogger(on).Log(null, LoggerLevel.Warn, "job {0}", "warning");
			CWBaseDefinitions.CallContext call = CWBaseDefinitions.LogHelper.OutCallPre(on, ZenbeFen.Tracer.TRACE_MODULE.TM_GLOBAL, ZenbeFen.Tracer.TRACE_LEVEL.TL_NORMAL, null, typeof(Jigfdt.Fdt100.IFdtDialog), "UserDialog", "Device1", "<FDT/>");
			CWBaseDefinitions.LogHelper.OutCallPost(on, ZenbeFen.Tracer.TRACE_MODULE.TM_GLOBAL, ZenbeFen.Tracer.TRACE_LEVEL.TL_NORMAL, call, "<answer/>");
			string log = File.ReadAllText(Path.Combine(folder, "on.log"));
			Assert.Contains("shown", log);
			Assert.DoesNotContain("too deep", log);
			Assert.Contains("ERR On TRC_JOBMANAGER: job warning", log);
			Assert.Contains("-> IFdtDialog.UserDialog(Device1, <FDT/>)", log);
			Assert.Contains("<- IFdtDialog.UserDialog(Device1, <FDT/>) returns <answer/>", log);
		}

		[Fact]
		public void JobManagerRunsJobsInOrderDropsJobsWithoutExecuterAndStops()
		{
			clsJobManager manager = new clsJobManager(false, -1, typeof(LifecycleTests), "Tests");
			string order = "";
			ManualResetEvent done = new ManualResetEvent(false);
			// Each job sleeps 5 ms before appending its name, so jobs running out of order or
			// together would show in the resulting string.
			delAsyncJobExecute append = delegate (clsAsyncJob job, bool sync) { Thread.Sleep(5); order += ((Named)job).Name; return true; };
			Assert.True(manager.QueueJob(new Named(append, "a")));
			Assert.True(manager.QueueJob(new Named(append, "b")));
			// QueueJob refuses a job whose executer is null.
			Assert.False(manager.QueueJob(new Named(null, "x")));
			// This job only signals done. Because the queue runs jobs in order, the signal means a
			// and b have finished, so order is "ab".
			manager.QueueJob(new Named(delegate { done.Set(); return true; }, ""));
			Assert.True(done.WaitOne(5000));
			Assert.Equal("ab", order);

			// RunJob with WaitDone4eachCall returns only after the job has run, so "c" is present
			// without any waiting.
			manager.RunJob(new Named(append, "c"), clsInvokeManager.enumSyncWaitMethod.SyncWaitMethod_WaitDone4eachCall);
			Assert.Equal("abc", order);
			manager.StopExecution();
			// After StopExecution, QueueJob refuses new jobs.
			Assert.False(manager.QueueJob(new Named(append, "d")));
		}

		/// <summary>
		/// Named gives each job a name that the executer reads back by casting the job it receives.
		/// </summary>
		private class Named : clsAsyncJob
		{
			public readonly string Name;

			public Named(delAsyncJobExecute executer, string name) : base(executer)
			{
				Name = name;
			}
		}
	}
}
