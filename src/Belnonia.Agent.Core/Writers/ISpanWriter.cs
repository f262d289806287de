/*
 * Writer that takes an id and a list of spans and asynchronously returns a string.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Belnonia.Agent.Tracing;

namespace Belnonia.Agent.Writers
{
    public interface ISpanWriter : IWriter
    {
        Task<string> WriteAsync(string id, List<ISpan> spans);
    }
}
