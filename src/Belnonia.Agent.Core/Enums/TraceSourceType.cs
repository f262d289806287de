/*
 * Runtimes a trace can come from, with UNKNOWN as zero.
 */
namespace Belnonia.Agent.Enums
{
    public enum TraceSourceType
    {
        UNKNOWN = 0,
        JAVA = 1,
        DOTNETCORE = 2,
        PHP = 3
    }
}
