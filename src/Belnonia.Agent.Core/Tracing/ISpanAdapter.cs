/*
 * Creates spans and begins or ends them for an optional object. It can also report the call name
 * and mark the span as async or ignored.
 */
namespace Belnonia.Agent.Tracing
{
    public interface ISpanAdapter : IPropertyContainer
    {
        ISpan CreateSpan();

        ISpan BeginSpan(object obj = null);

        ISpan EndSpan(object obj = null);

        string GetCall();

        void SetAsync();

        void SetIgnored();
    }
}
