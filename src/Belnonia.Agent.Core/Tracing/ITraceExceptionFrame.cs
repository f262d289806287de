/*
 * One stack frame of a traced exception, exposing only its method text.
 */
namespace Belnonia.Agent.Tracing
{
    public interface ITraceExceptionFrame
    {
        string Method { get; }
    }
}
