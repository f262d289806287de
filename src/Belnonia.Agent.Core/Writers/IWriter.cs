/*
 * Base for all writers, each of which exposes the serializer it uses.
 */
using Belnonia.Agent.Serialization;

namespace Belnonia.Agent.Writers
{
    public interface IWriter
    {
        ISerializer Serializer { get; }
    }
}
