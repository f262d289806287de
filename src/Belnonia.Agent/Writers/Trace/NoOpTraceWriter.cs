/*
 * Implements ITraceWriter but discards every trace: Write only logs a debug line with the id,
 * thread id and process id. Serializer is never assigned, so it stays null.
 */
using System.Diagnostics;
using System.Threading;
using Belnonia.Agent.Logging;
using Belnonia.Agent.Serialization;
using Belnonia.Agent.Tracing;

namespace Belnonia.Agent.Writers
{
    /// <summary>
    /// Writer which does nothing.
    /// </summary>
    public class NoOpTraceWriter : ITraceWriter
    {
        #region ITraceWriter Members

        /// <inheritdoc />
        public ISerializer Serializer { get; }

        /// <inheritdoc />
        public void Write(string id, ITrace obj)
        {
            // This line is logged without checking EnableDebugging.
            AgentLog.Debug($"NoOpTraceWriterService WriteAsync - Not writing {id} ({Thread.CurrentThread.ManagedThreadId}/{Process.GetCurrentProcess().Id})");
        }
        #endregion
    }
}
