/*
 * Keeps the current trace context, the request id and a few named strings in per-call storage
 * accessed through CallContext<T>, plus a separate testing context and a flag for selecting it.
 * CreateContext builds a TraceContext from the given settings and collaborators, copies in any
 * request id already stored, and stores the new context so GetContext returns it. GetContext and
 * GetTestContext fill a blank RequestId from the stored request id when read, so the request id
 * may be set before or after the context is created. The request id shares its key with the trace
 * id property, Props.TraceId.Key.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Belnonia.Agent.Configuration;
using Belnonia.Agent.Logging;
using Belnonia.Agent.Threading;
using Belnonia.Agent.Tracing.Converters;
using Belnonia.Agent.Writers;

namespace Belnonia.Agent.Tracing.Contexts
{
    public static class CallContextManager
    {
        /// <summary>
        /// Key under which the current trace context is stored; the testing context uses its own
        /// key so both can be held at once.
        /// </summary>
        public const string TraceContextKey = "TraceContext";


        internal const string TraceTestingContextKey = "TraceTestingContext";
        internal const string TraceTestingShouldUseTestingContextKey = "TraceTestingShouldUseTestingContext";

        /// <summary>
        /// Runs once, on first use of the class, and only logs warnings; it reads the global
        /// AgentConfig.Settings, while CreateContext acts on the settings passed to it.
        /// </summary>
        static CallContextManager()
        {
            if (AgentConfig.Settings.DisableTraceOutput)
            {
                AgentLog.Warn("CallContextManager DisableTraceOutput is enabled!");
            }

            if (AgentConfig.Settings.DisableTracing)
            {
                AgentLog.Warn("CallContextManager DisableTracing is enabled!");
            }
        }

        public static ITraceContext CreateContext(IBelnoniaAgentSettings settings, ITraceConverter traceConverter = null, ITraceWriter traceWriter = null, IExceptionConverter exceptionConverter = null, ISpanWriter spanWriter = null)
        {
            // A null settings object passes both checks, so a context is still created with the
            // given collaborators.
            if (settings?.DisableTracing == true)
            {
                return null;
            }

            if (settings?.DisableTraceOutput == true)
            {
                // With output disabled the context is still created and tracked, but conversion
                // and writing are replaced by no-op versions and no span writer is passed; the
                // exception converter is kept.
                traceConverter = new NoOpTraceConverter(settings);
                traceWriter = new NoOpTraceWriter();
                spanWriter = null;
            }

            return CreateContextImpl(settings, traceConverter, traceWriter, exceptionConverter, spanWriter);
        }

        public static ITraceContext GetContext()
        {
            var data = CallContext<ITraceContext>.GetData(TraceContextKey);
            // The stored context is changed in place, so the filled-in RequestId sticks for later
            // reads; when no context is stored the null result is returned unchanged.
            if (data != null && string.IsNullOrWhiteSpace(data.RequestId))
            {
                var requestId = GetRequestId();
                if (!string.IsNullOrWhiteSpace(requestId))
                {
                    data.RequestId = requestId;
                }
            }
            return data;
        }

        public static string GetRequestId()
        {
            return CallContext<string>.GetData(Props.TraceId.Key);
        }

        public static void SetContext(ITraceContext context)
        {
            CallContext<ITraceContext>.SetData(TraceContextKey, context);
        }

        public static void SetRequestId(string requestId)
        {
            CallContext<string>.SetData(Props.TraceId.Key, requestId);
        }

        /// <summary>
        /// Plain string slots; the converter's SetRootProperties reads application name,
        /// environment, file system path and trace target through this method.
        /// </summary>
        public static string Get(string name)
        {
            return CallContext<string>.GetData(name);
        }

        public static void Set(string name, string value)
        {
            CallContext<string>.SetData(name, value);
        }

        private static ITraceContext CreateContextImpl(IBelnoniaAgentSettings settings, ITraceConverter traceConverter, ITraceWriter traceWriter, IExceptionConverter exceptionConverter, ISpanWriter spanWriter = null)
        {
            var context = new TraceContext(settings, traceConverter, traceWriter, exceptionConverter, spanWriter);
            // When a non-blank request id was stored earlier through SetRequestId, it overwrites
            // the new context's RequestId.
            var requestId = GetRequestId();
            if (!string.IsNullOrWhiteSpace(requestId))
            {
                context.RequestId = requestId;
            }

            if (settings?.EnableDebugging == true)
            {
                AgentLog.Debug($"CallContextManager CreateContextImpl - Created New Context - {context.RequestId} ({Thread.CurrentThread.ManagedThreadId}/{Process.GetCurrentProcess().Id})");
            }

            // Replaces any context already stored under TraceContextKey, so the new one is what
            // GetContext returns from here on.
            SetContext(context);

            return context;
        }

        /// <summary>
        /// Mirrors GetContext for the testing slot, including the in-place fill of a blank
        /// RequestId.
        /// </summary>
        internal static ITraceContext GetTestContext()
        {
            var data = CallContext<ITraceContext>.GetData(TraceTestingContextKey);
            if (data != null)
            {
                if (AgentConfig.Settings?.EnableDebugging == true)
                {
                    AgentLog.Debug($"CallContextManager GetTestContext - {data.RequestId} ({Thread.CurrentThread.ManagedThreadId}/{Process.GetCurrentProcess().Id})");
                }
                if (string.IsNullOrWhiteSpace(data.RequestId))
                {
                    var requestId = GetRequestId();
                    if (!string.IsNullOrWhiteSpace(requestId))
                    {
                        data.RequestId = requestId;
                    }
                }
            }
            return data;
        }


        public static bool GetShouldUseTestingContext()
        {
            if (AgentConfig.Settings?.EnableDebugging == true)
            {
                AgentLog.Debug($"CallContextManager GetShouldUseTestingContext ({Thread.CurrentThread.ManagedThreadId}/{Process.GetCurrentProcess().Id})");
            }

            return CallContext<bool>.GetData(TraceTestingShouldUseTestingContextKey);
        }

        public static void ResetShouldUseTestingContext()
        {
            if (AgentConfig.Settings?.EnableDebugging == true)
            {
                AgentLog.Debug($"CallContextManager ResetShouldUseTestingContext ({Thread.CurrentThread.ManagedThreadId}/{Process.GetCurrentProcess().Id})");
            }

            // Same effect as SetShouldUseTestingContext(false).
            CallContext<bool>.SetData(TraceTestingShouldUseTestingContextKey, false);
        }

        public static void SetShouldUseTestingContext(bool val)
        {
            if (AgentConfig.Settings?.EnableDebugging == true)
            {
                AgentLog.Debug($"CallContextManager SetShouldUseTestingContext ({Thread.CurrentThread.ManagedThreadId}/{Process.GetCurrentProcess().Id})");
            }

            CallContext<bool>.SetData(TraceTestingShouldUseTestingContextKey, val);
        }

        public static void RemoveTestingContext()
        {
            if (AgentConfig.Settings?.EnableDebugging == true)
            {
                AgentLog.Debug($"CallContextManager RemoveTestingContext ({Thread.CurrentThread.ManagedThreadId}/{Process.GetCurrentProcess().Id})");
            }

            // Stores null instead of removing the key; GetTestContext then returns null.
            CallContext<ITraceContext>.SetData(TraceTestingContextKey, null);
        }

        public static void SetTestingContext(ITraceContext context)
        {
            // Null is rejected here, so clearing the testing slot goes through
            // RemoveTestingContext.
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            if (AgentConfig.Settings?.EnableDebugging == true)
            {
                AgentLog.Debug($"CallContextManager SetTestingContext - {context.RequestId} ({Thread.CurrentThread.ManagedThreadId}/{Process.GetCurrentProcess().Id})");
            }

            CallContext<ITraceContext>.SetData(TraceTestingContextKey, context);
        }
    }
}
