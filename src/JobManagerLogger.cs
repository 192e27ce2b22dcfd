/*
 * Adapts the job manager's ILogger to a CWTracer: both Log overloads build one message string and
 * send it under TRC_JOBMANAGER, the first choosing trace or error output by level, the second
 * attaching the exception.
 */
using System;
using ZenbeFen.JobManager;
using ZenbeFen.Tracer;

namespace CyleNor
{
    public class JobManagerLogger : ILogger
    {
        private readonly CWTracer _CWTracer;

        public JobManagerLogger(CWTracer tracer)
        {
            _CWTracer = tracer;
        }

        public void Log(object context, LoggerLevel loggerLevel, string messageFormat, params object[] args)
        {

            // The context text is a prefix with no separator. For example, context "Job1" with
            // format "{0} done" and arg 5 gives "Job15 done".
            string message = context != null ? context.ToString() : string.Empty;
            if (messageFormat != null)
            {
                message += string.Format(messageFormat, args);
            }

            // Debug and Info go to Trace at DETAIL and SECONDARY. Warn and Error both go to Error
            // at PRIMARY, so the trace cannot tell them apart. Any other level value logs nothing.
            switch (loggerLevel)
            {
                case LoggerLevel.Debug:
                    _CWTracer.Trace(TRACE_MODULE.TRC_JOBMANAGER, TRACE_LEVEL.DETAIL, message);
                    break;
                case LoggerLevel.Info:
                    _CWTracer.Trace(TRACE_MODULE.TRC_JOBMANAGER, TRACE_LEVEL.SECONDARY, message);
                    break;
                case LoggerLevel.Warn:
                    _CWTracer.Error(TRACE_MODULE.TRC_JOBMANAGER, TRACE_LEVEL.PRIMARY, message);
                    break;
                case LoggerLevel.Error:
                    _CWTracer.Error(TRACE_MODULE.TRC_JOBMANAGER, TRACE_LEVEL.PRIMARY, message);
                    break;
            }
        }

        public void Log(object context, Exception exception, string messageFormat, params object[] args)
        {
            string message = context != null ? context.ToString() : string.Empty;
            if (messageFormat != null)
            {
                message += string.Format(messageFormat, args);
            }
            // The exception object is passed to the tracer beside the message rather than
            // formatted into it.
            _CWTracer.Exception(TRACE_MODULE.TRC_JOBMANAGER, message, exception);
        }
    }
}
