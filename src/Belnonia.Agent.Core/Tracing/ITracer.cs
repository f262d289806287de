/*
 * Tracing entry point: Start and Finish return a trace context, while BeginSpan and EndSpan take
 * an optional object.
 */
namespace Belnonia.Agent.Tracing
{
    public interface ITracer
    {
        ITraceContext Start();

        ITraceContext Finish();

        ISpan BeginSpan(object obj = null);

        ISpan EndSpan(object obj = null);
    }
}
