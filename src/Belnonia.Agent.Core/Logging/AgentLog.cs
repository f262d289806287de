using System;
using System.IO;
using Belnonia.Agent.Configuration;
using Belnonia.Agent.Resolvers;

namespace Belnonia.Agent.Logging
{
    /// <summary>
    /// The agent's own log: one line per call, appended to <see cref="FileName"/> in the agent log folder.
    /// </summary>
    public static class AgentLog
    {
        /// <summary>
        /// Name of the agent log file; it has no '#' so it is never taken for a trace file (&lt;host&gt;#&lt;pid&gt;.log).
        /// </summary>
        private const string FileName = "belnonia-agent.txt";

        private static readonly object WriteLock = new object();

        public static void Debug(string message, Exception exception = null) => Write(LogLevel.Debug, message, exception);

        public static void Info(string message, Exception exception = null) => Write(LogLevel.Info, message, exception);

        public static void Warn(string message, Exception exception = null) => Write(LogLevel.Warn, message, exception);

        public static void Error(string message, Exception exception = null) => Write(LogLevel.Error, message, exception);

        private static void Write(LogLevel level, string message, Exception exception)
        {
            try
            {
                string directory = new DirectoryResolver(AgentConfig.Settings, new PlatformResolver()).ResolveAgentLogOutputDirectory();
                string line = $"{DateTime.UtcNow:O} {level} {message}{(exception == null ? "" : " " + exception)}{Environment.NewLine}";

                lock (WriteLock)
                {
                    Directory.CreateDirectory(directory);
                    File.AppendAllText(Path.Combine(directory, FileName), line);
                }
            }
            catch
            {
                // logging is called from the wrappers' catch blocks: it must never throw into the instrumented app
            }
        }
    }
}
