/*
 * One step of trace conversion, given a context, a trace and a span to process.
 */
namespace Belnonia.Agent.Tracing.Converters.Components
{
    public interface ITraceConverterComponent
    {
        void Process(ITraceContext ctx, ITrace trace, ISpan span);
    }
}
