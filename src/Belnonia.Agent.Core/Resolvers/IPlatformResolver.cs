/*
 * Reports the host name, process id and operating system type of the running agent.
 */
using Belnonia.Agent.Enums;

namespace Belnonia.Agent.Resolvers
{
    public interface IPlatformResolver
    {
        string ResolveHostName();
        int ResolveProcessId();
        PlatformType ResolvePlatformType();
    }
}
