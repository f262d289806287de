/*
 * Writer that writes one trace under the given id, synchronously.
 */
using Belnonia.Agent.Tracing;

namespace Belnonia.Agent.Writers
{
    public interface ITraceWriter : IWriter
    {
        void Write(string id, ITrace obj);
    }
}
