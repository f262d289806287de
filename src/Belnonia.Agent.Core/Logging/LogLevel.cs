/*
 * Log severities in ascending order, from Trace at zero to Fatal.
 */
namespace Belnonia.Agent.Logging
{
    public enum LogLevel
    {
        Trace,
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }
}
