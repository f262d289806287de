/*
 * Builds an ITrace from what a trace context holds.
 */
namespace Belnonia.Agent.Tracing.Converters
{
    public interface ITraceConverter
    {
        ITrace Convert(ITraceContext ctx);
    }
}
