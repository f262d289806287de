/*
 * Wraps BelnoniaTracer span opening and closing in static helpers that the wrappers call, so
 * tracer exceptions do not reach the wrappers.
 */
using System;
using Belnonia.Agent.Configuration;
using Belnonia.Agent.Logging;
using Belnonia.Agent.Tracing;

namespace Belnonia.Agent.Wrappers
{
    public class GenericSpanAdapter : AbstractSpanAdapter
    {
        public override string SpanSource
        {
            get
            {
                return "GenericSpanAdapter";
            }
        }

        public GenericSpanAdapter(IBelnoniaAgentSettings settings, string className, string methodName) : base(settings, className, methodName)
        {
        }


        /// <summary>
        /// Opens a span through the tracer. On any exception it logs at debug level and returns
        /// null, so callers may receive a null span.
        /// </summary>
        public static ISpan BeginSpan(string className, string methodName, bool async = false, bool ignoreFrame = false)
        {
            ISpan span = null;
            try
            {
                span = BelnoniaTracer.CreateSpan(className, methodName, async, ignoreFrame);
            }
            catch (Exception e)
            {
                AgentLog.Debug("GenericSpanAdapter BeginSpan failed due to an exception", e);
            }

            return span;
        }
        
        /// <summary>
        /// Asks the tracer to close the span for the class and method names and returns what the
        /// tracer gives back; a thrown exception is logged at debug level and yields null.
        /// </summary>
        public static ISpan EndSpan(string className, string methodName, bool async = false, bool ignoreFrame = false)
        {
            ISpan span = null;
            try
            {
                span = BelnoniaTracer.CloseSpan(className, methodName);
            }
            catch (Exception e)
            {
                AgentLog.Debug("GenericSpanAdapter EndSpan failed due to an exception", e);
            }

            return span;
        }
    }
}
