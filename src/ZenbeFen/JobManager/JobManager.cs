using System;
using System.Collections;
using System.Threading;

namespace ZenbeFen.JobManager
{
	public delegate bool delAsyncJobExecute(clsAsyncJob Job, bool bSynchronous);

	public enum LoggerLevel
	{
		Debug,
		Info,
		Warn,
		Error
	}

	public interface ILogger
	{
		void Log(object context, LoggerLevel loggerLevel, string messageFormat, params object[] args);
		void Log(object context, Exception exception, string messageFormat, params object[] args);
	}

	/// <summary>
	/// A piece of work for the job manager; the executer is called with the job itself.
	/// </summary>
	public class clsAsyncJob
	{
		private delAsyncJobExecute _Executer;

		public clsAsyncJob(delAsyncJobExecute executer)
		{
			_Executer = executer;
		}

		public delAsyncJobExecute Executer
		{
			get { return _Executer; }
		}
	}

	/// <summary>
	/// Runs jobs: queued ones in order on one worker thread, or one at once on the caller's thread.
	/// A job without executer is dropped; after StopExecution no job runs any more.
	/// </summary>
	public class clsInvokeManager
	{
		public enum enumSyncWaitMethod
		{
			SyncWaitMethod_WaitDone4eachCall
		}

		private readonly Queue _Jobs = new Queue();
		private Thread _Worker;
		private bool _bStopped = false;
		private readonly bool _bSynchronous;
		private readonly int _iMaxJobs;
		protected ILogger _Logger;
		protected string _strName;

		/// <summary>
		/// bSynchronous runs every queued job at once on the caller's thread; iMaxJobs limits the
		/// queue (-1: no limit).
		/// </summary>
		public clsInvokeManager(bool bSynchronous, int iMaxJobs, string strName)
		{
			_bSynchronous = bSynchronous;
			_iMaxJobs = iMaxJobs;
			_strName = strName;
		}

		public bool QueueJob(clsAsyncJob job)
		{
			if (job == null || job.Executer == null)
			{
				Log(LoggerLevel.Warn, "Job without executer dropped");
				return false;
			}
			if (_bSynchronous)
			{
				return !_bStopped && Execute(job, true);
			}
			lock (_Jobs)
			{
				if (_bStopped || (_iMaxJobs >= 0 && _Jobs.Count >= _iMaxJobs))
				{
					return false;
				}
				_Jobs.Enqueue(job);
				if (_Worker == null)
				{
					_Worker = new Thread(new ThreadStart(WorkerLoop));
					_Worker.Name = _strName;
					_Worker.IsBackground = true;
					_Worker.Start();
				}
				Monitor.Pulse(_Jobs);
			}
			return true;
		}

		public void RunJob(clsAsyncJob job, enumSyncWaitMethod syncWaitMethod)
		{
			if (job != null && job.Executer != null && !_bStopped)
			{
				Execute(job, true);
			}
		}

		public void StopExecution()
		{
			lock (_Jobs)
			{
				_bStopped = true;
				_Jobs.Clear();
				Monitor.PulseAll(_Jobs);
			}
		}

		private void WorkerLoop()
		{
			while (true)
			{
				clsAsyncJob job;
				lock (_Jobs)
				{
					while (_Jobs.Count == 0 && !_bStopped)
					{
						Monitor.Wait(_Jobs);
					}
					if (_bStopped)
					{
						return;
					}
					job = (clsAsyncJob)_Jobs.Dequeue();
				}
				Execute(job, false);
			}
		}

		private bool Execute(clsAsyncJob job, bool bSynchronous)
		{
			bool bRet = false;
			Log(LoggerLevel.Debug, "Running " + job.GetType().Name);
			try
			{
				bRet = job.Executer(job, bSynchronous);
			}
			catch (Exception ex)
			{
				if (_Logger != null)
				{
					_Logger.Log(_strName, ex, " {0} failed", job.GetType().Name);
				}
			}
			return bRet;
		}

		private void Log(LoggerLevel level, string message)
		{
			if (_Logger != null)
			{
				_Logger.Log(_strName, level, " {0}", message);
			}
		}
	}

	/// <summary>
	/// The job manager of one DTM, named after the DTM's type and assembly.
	/// </summary>
	public class clsJobManager : clsInvokeManager
	{
		public clsJobManager(bool bSynchronous, int iMaxJobs, Type ownerType, string assemblyName)
			: base(bSynchronous, iMaxJobs, assemblyName + ":" + ownerType.Name)
		{
		}

		public void Initialize(ILogger logger)
		{
			_Logger = logger;
		}
	}
}
