using System;
using System.Diagnostics;
using System.IO;
using System.Xml;

namespace ZenbeFen.Tracer
{
	/// <summary>
	/// Modules of the framework that write trace lines; every module is traced alike.
	/// </summary>
	public enum TRACE_MODULE
	{
		CW_COMPONENT,
		CW_DTM,
		TM_COMM,
		TM_COMMUNICATION,
		TM_GENERAL,
		TM_GLOBAL,
		TM_GUI,
		TM_INIT,
		TM_USER,
		TRACE_SCHEMA,
		TRC_BASE,
		TRC_CWCDTM,
		TRC_CYLENOR,
		TRC_JOBMANAGER,
		TR_MOD_PROT_DRV
	}

	/// <summary>
	/// Trace levels from the most to the least important; the names of the different modules
	/// that mean the same depth share one value.
	/// </summary>
	public enum TRACE_LEVEL
	{
		TL_ERRORS = 1,
		PRIMARY = 1,
		TR_LEVEL_MINIMAL = 1,
		TRACE_LEVEL_WARNING = 1,
		TL_NORMAL = 2,
		INFO = 2,
		SECONDARY = 2,
		TL_FUNCTION_REQUESTS = 2,
		TL_DETAILS = 3,
		TL_FUNCTION_INPUTS = 3,
		TL_FUNCTION_OUTPUTS = 3,
		TL_OUT_EXTERNAL_API = 3,
		TR_LEVEL_DETAILED = 3,
		TL_VERBOSE = 4,
		TL_DEBUG = 4,
		DETAIL = 4
	}

	/// <summary>
	/// Writes trace lines to a log file. DebugCfg.xml in the DTM's folder switches tracing on,
	/// e.g. &lt;DebugCfg enabled="true" level="TL_VERBOSE" file="CyleNor.log"/&gt; (file relative to
	/// the configuration, default "assembly name.log"). Errors and exceptions are written always.
	/// </summary>
	public class CWTracer
	{
		private bool _bEnabled = false;
		private TRACE_LEVEL _Level = TRACE_LEVEL.TL_NORMAL;
		private string _LogFile;
		private string _AssemblyName = "";
		private static readonly object _SyncFile = new object();

		public CWTracer()
		{
		}

		public void Initialize(string assemblyName, string debugCfgPath)
		{
			_AssemblyName = assemblyName;
			_LogFile = Path.Combine(Path.GetDirectoryName(debugCfgPath), assemblyName + ".log");
			try
			{
				if (File.Exists(debugCfgPath))
				{
					XmlDocument cfg = new XmlDocument();
					cfg.Load(debugCfgPath);
					XmlElement root = cfg.DocumentElement;
					_bEnabled = root.GetAttribute("enabled") == "true";
					if (root.HasAttribute("level"))
					{
						_Level = (TRACE_LEVEL)Enum.Parse(typeof(TRACE_LEVEL), root.GetAttribute("level"));
					}
					if (root.HasAttribute("file"))
					{
						_LogFile = Path.Combine(Path.GetDirectoryName(debugCfgPath), root.GetAttribute("file"));
					}
				}
			}
			catch (Exception ex)
			{
				Exception(TRACE_MODULE.CW_COMPONENT, "Reading " + debugCfgPath + " failed", ex);
			}
		}

		public bool IsEnabled
		{
			get { return _bEnabled; }
		}

		public string LogFile
		{
			get { return _LogFile; }
		}

		public bool CheckTraceLevel(TRACE_MODULE module, TRACE_LEVEL level)
		{
			return _bEnabled && level <= _Level;
		}

		public void TraceIn()
		{
			if (CheckTraceLevel(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_VERBOSE))
			{
				Write("IN ", TRACE_MODULE.CW_COMPONENT, Caller());
			}
		}

		public void TraceOut()
		{
			if (CheckTraceLevel(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_VERBOSE))
			{
				Write("OUT", TRACE_MODULE.CW_COMPONENT, Caller());
			}
		}

		public void Trace(TRACE_MODULE module, TRACE_LEVEL level, string message)
		{
			if (CheckTraceLevel(module, level))
			{
				Write("   ", module, message);
			}
		}

		public void Error(TRACE_MODULE module, TRACE_LEVEL level, string message)
		{
			Write("ERR", module, message);
		}

		public void Exception(TRACE_MODULE module, System.Exception exception)
		{
			Write("EXC", module, exception.ToString());
		}

		public void Exception(TRACE_MODULE module, string message, System.Exception exception)
		{
			Write("EXC", module, message + ": " + exception);
		}

		public void Assert(bool condition, string message)
		{
			if (!condition)
			{
				Write("ERR", TRACE_MODULE.CW_COMPONENT, "Assertion failed: " + message);
			}
		}

		private static string Caller()
		{
			System.Reflection.MethodBase method = new StackFrame(2).GetMethod();
			return method == null ? "" : method.DeclaringType.Name + "." + method.Name;
		}

		private void Write(string kind, TRACE_MODULE module, string message)
		{
			if (_LogFile == null)
			{
				return;
			}
			string line = DateTime.Now.ToString("HH:mm:ss.fff") + " [" + System.Threading.Thread.CurrentThread.ManagedThreadId + "] " + kind + " " + _AssemblyName + " " + module + ": " + message;
			try
			{
				lock (_SyncFile)
				{
					File.AppendAllText(_LogFile, line + System.Environment.NewLine);
				}
			}
			catch (IOException)
			{
				// the trace must never stop the DTM
			}
		}
	}
}
