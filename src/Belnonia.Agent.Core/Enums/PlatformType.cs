/*
 * Operating systems the agent can report, with UNKNOWN as the zero default.
 */
namespace Belnonia.Agent.Enums
{
    public enum PlatformType
    {
        UNKNOWN,
        WINDOWS,
        LINUX,
        OSX
    }
}
