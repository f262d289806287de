/*
 * An exception recorded in a trace, with its exception and message text, timestamp, catcher and
 * stack frames, all of them settable.
 */
using System.Collections.Generic;

namespace Belnonia.Agent.Tracing
{
    public interface ITraceException
    {
        string CaughtBy { get; set; }
        string Exception { get; set; }
        string Message { get; set; }
        decimal Timestamp { get; set; }
        List<ITraceExceptionFrame> Frames { get; set; }
    }
}
