using System;
using System.Diagnostics;
using System.Threading;
using Belnonia.Agent.Configuration;
using Belnonia.Agent.Logging;
using Belnonia.Agent.Serialization;
using Belnonia.Agent.Tracing;

namespace Belnonia.Agent.Writers
{
    /// <summary>
    /// Writer which writes trace log entries via a REST call.
    /// </summary>
    [Obsolete("Not implemented", true)]
    public class RestTraceWriter : ITraceWriter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RestTraceWriter"/> class.
        /// </summary>
        /// <param name="serializer">The <see cref="ISerializer"/>.</param>
        public RestTraceWriter(ISerializer serializer)
        {
            // Because the Obsolete attribute has error set to true, any code that references this
            // type fails to compile.
            Serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
        }

        #region ITraceWriter Members

        /// <inheritdoc />
        public ISerializer Serializer { get; }

        /// <inheritdoc />
        public async void Write(string id, ITrace obj)
        {
            // Only logs the id in debug mode; no request is made and the trace is not sent
            // anywhere.
            if (AgentConfig.Settings?.EnableDebugging ?? false)
            {
                AgentLog.Debug($"RestTraceWriterService WriteAsync - Writing {id} ({Thread.CurrentThread.ManagedThreadId}/{Process.GetCurrentProcess().Id})");
            }
        }

        #endregion
    }
}
