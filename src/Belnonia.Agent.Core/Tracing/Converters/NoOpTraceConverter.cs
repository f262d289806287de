/*
 * Stands in for trace conversion when CreateContext sees trace output disabled: Convert reads only
 * the request id and returns a single frame with call "NoOp" carrying it as trace id.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Belnonia.Agent.Configuration;
using Belnonia.Agent.Logging;

namespace Belnonia.Agent.Tracing.Converters
{
    public class NoOpTraceConverter : ITraceConverter
    {
        public int MaximumFrameCount => 5000;

        private readonly IBelnoniaAgentSettings _settings;

        public NoOpTraceConverter(IBelnoniaAgentSettings settings)
        {
            // Settings are required here but not otherwise read by Convert.
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        public ITrace Convert(ITraceContext ctx)
        {
            // Logs without checking EnableDebugging, unlike CompositeTreeTraceConverter.
            AgentLog.Debug(
                $"NoOpTraceConverter Convert - Not converting {ctx.RequestId} ({Thread.CurrentThread.ManagedThreadId}/{Process.GetCurrentProcess().Id})");
            var trace = new TraceFrame
                        {
                            call = "NoOp"
                        };

            trace.SetTraceId(ctx.RequestId);
            return trace;
        }

    }
}
