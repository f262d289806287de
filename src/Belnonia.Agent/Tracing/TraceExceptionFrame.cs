/*
 * Holds the method name of one frame of a traced exception.
 */
namespace Belnonia.Agent.Tracing
{
    public class TraceExceptionFrame : ITraceExceptionFrame
    {
        public string Method { get; set; }
    }
}
