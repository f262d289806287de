using log4net.Appender;

namespace Belnonia.Agent.Writers
{
    /// <summary>
    /// The rolling file appender that writes the agent's trace files.
    /// </summary>
    public class BelnoniaLog4NetRollingFileAppender : RollingFileAppender
    {
    }
}
