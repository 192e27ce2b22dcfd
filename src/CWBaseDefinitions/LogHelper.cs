using System;
using ZenbeFen.Tracer;

namespace CWBaseDefinitions
{
	/// <summary>One outgoing call as LogHelper traced it before the call.</summary>
	public class CallContext
	{
		internal string Call;
		internal DateTime Start;
	}

	/// <summary>Traces a call that leaves the DTM: the call with its arguments, then its result.</summary>
	public class LogHelper
	{
		public static CallContext OutCallPre(CWTracer tracer, TRACE_MODULE module, TRACE_LEVEL level, object obj, Type interfaceType, string methodName, params object[] args)
		{
			CallContext context = new CallContext();
			context.Call = interfaceType.Name + "." + methodName + "(" + string.Join(", ", Array.ConvertAll(args, a => Convert.ToString(a))) + ")";
			context.Start = DateTime.Now;
			tracer.Trace(module, level, "-> " + context.Call);
			return context;
		}

		public static void OutCallPost(CWTracer tracer, TRACE_MODULE module, TRACE_LEVEL level, CallContext callContext, string result)
		{
			if (callContext != null)
			{
				tracer.Trace(module, level, "<- " + callContext.Call + " returns " + result + " after " + (int)(DateTime.Now - callContext.Start).TotalMilliseconds + " ms");
			}
		}
	}
}
