/*
 * Hooks for the classic ASP.NET pipeline. Several request stages each open a generic span named
 * after the hooked class and method, and the pipeline-finish hook closes the current span and
 * completes the trace. The httpContext arguments match the hooked signatures but are never read.
 */
using Belnonia.Agent.Logging;
using Belnonia.Agent.Tracing;
using System;

namespace Belnonia.Agent.Wrappers.Microsoft.AspNet
{
    /// <seealso cref="Belnonia.Agent.Wrappers.WrapperBase" />
    public class AspNetWrapper : WrapperBase
    {
        public static void SetLogMsgHttpRuntime_FinishPipelineRequestID_Begin(string className, string methodName, object httpContext)
        {
            try
            {
                // The span is closed first and the trace finished after it; any exception is
                // caught and logged only at debug level, so request completion is not interrupted.
                BelnoniaTracer.CloseSpan(className, methodName);
                BelnoniaTracer.Finish();
            }
            catch (Exception exc)
            {
                AgentLog.Debug("AspNetCoreSpanAdapter EndSpan failed due to an exception", exc);
            }
        }

        /// <param name="className"></param>
        /// <param name="methodName"></param>
        /// <param name="httpContext"></param>
        public static void HttpRequest_SetRawContent_Begin(string className, string methodName, object httpContext)
        {
            GenericSpanAdapter.BeginSpan(className, methodName);
        }

        /// <param name="className"></param>
        /// <param name="methodName"></param>
        /// <param name="httpContext"></param>
        public static void IExecutionStep_Execute_Begin(string className, string methodName, object httpContext)
        {
            GenericSpanAdapter.BeginSpan(className, methodName);
        }

        /// <param name="className"></param>
        /// <param name="methodName"></param>
        public static void HttpApplication_ExecuteStep_Begin(string className, string methodName)
        {
            // Two overloads exist so the hook can bind to step methods with or without an
            // httpContext argument; both open the same kind of span.
            GenericSpanAdapter.BeginSpan(className, methodName);
        }

        /// <param name="className"></param>
        /// <param name="methodName"></param>
        /// <param name="httpContext"></param>
        public static void HttpApplication_ExecuteStep_Begin(string className, string methodName, object httpContext)
        {
            GenericSpanAdapter.BeginSpan(className, methodName);
        }
    }
}
