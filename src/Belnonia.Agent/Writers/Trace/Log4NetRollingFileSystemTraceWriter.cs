using System;
using System.IO;
using System.Linq;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using Belnonia.Agent.Serialization;
using Belnonia.Agent.Tracing;

namespace Belnonia.Agent.Writers
{
    /// <summary>
    /// Writer which writes trace log entries to the file system using log4net.
    /// </summary>
    public class Log4NetRollingFileSystemTraceWriter : ITraceWriter
    {
        /// <summary>
        /// Maximum size of a full log trace in MB.
        /// </summary>
        public const int MaxTraceFileMb = 100;

        /// <summary>
        /// Format string for how to log the incoming timestamp.
        /// </summary>
        public const string DateTimeFormatString = "yyyy-MM-dd, HH:mm:ss.fffff";

        private readonly string _path;
        private readonly string _hostName;
        private readonly int _pid;

        private ILog _logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="Log4NetRollingFileSystemTraceWriter"/> class.
        /// </summary>
        /// <param name="serializer">The serializer.</param>
        /// <param name="path">The path.</param>
        /// <param name="hostName">Name of the host.</param>
        /// <param name="pid">The pid.</param>
        /// <exception cref="ArgumentNullException">
        /// serializer
        /// or
        /// path
        /// or
        /// hostName
        /// </exception>
        /// <exception cref="ArgumentOutOfRangeException">PID must be specified for the agent to log file correctly.</exception>
        public Log4NetRollingFileSystemTraceWriter(ISerializer serializer, string path, string hostName, int pid)
        {

            Serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));

            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentNullException(nameof(path));
            }
            _path = path;

            if (string.IsNullOrWhiteSpace(hostName))
            {
                throw new ArgumentNullException(nameof(hostName));
            }
            _hostName = hostName;

            if (pid <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(pid));
            }
            _pid = pid;

            // There is one logger and one appender per host and process, named for example
            // "web01#4120", so processes on the same host write separate files.
            _logger = GetLogger($"{_hostName}#{_pid}", _path);
        }


        #region ITraceWriter Members

        /// <inheritdoc />
        public ISerializer Serializer { get; }

        /// <inheritdoc />
        public void Write(string id, ITrace obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException(nameof(obj));
            }

            string objStr = Serializer.Serialize(obj);

            // Each line is the UTC time in DateTimeFormatString, then "> ", then the serialized
            // trace. The layout adds only the newline.
            _logger.Debug(DateTime.UtcNow.ToString(DateTimeFormatString) + "> " + objStr);
        }

        #endregion

        private static ILog GetLogger(string appenderName, string path)
        {
            // The logger name ends with the appender name, so each host#pid pair gets its own
            // logger in this assembly's repository.
            ILog logger = LogManager.GetLogger(typeof(Log4NetRollingFileSystemTraceWriter).Assembly, typeof(Log4NetRollingFileSystemTraceWriter).FullName + "." + appenderName);

            // check for existing appender
            IAppender appender = GetAppender(logger.Logger.Repository, appenderName);

            if (appender == null)
            {
                appender = CreateAppender(appenderName, path);
                ((log4net.Repository.Hierarchy.Logger)logger.Logger).AddAppender(appender);
                // Without this, the log4net hierarchy counts as unconfigured and does not emit
                // events.
                logger.Logger.Repository.Configured = true;
            }

            return logger;
        }

        private static IAppender GetAppender(log4net.Repository.ILoggerRepository repo, string appenderName)
        {
            return repo.GetAppenders().Where(c => c.Name.Equals(appenderName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
        }

        private static IAppender CreateAppender(string appenderName, string path)
        {
            // does the requested path exist?
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            // For example, "web01#4120" gives "web01#4120.log" under path.
            string file = Path.Combine(path, appenderName + ".log");

            // Files roll by size at MaxTraceFileMb, so each file reaches 100MB before rolling.
            // MaxSizeRollBackups -1 keeps every backup, and CountDirection 1 numbers new backups
            // upward. AppendToFile false starts a fresh file each time an appender is created, and
            // PreserveLogFileNameExtension keeps ".log" at the end of rolled names.
            BelnoniaLog4NetRollingFileAppender appender = new BelnoniaLog4NetRollingFileAppender
            {
                Name = appenderName,
                File = file,
                StaticLogFileName = false,
                AppendToFile = false,
                RollingStyle = RollingFileAppender.RollingMode.Size,
                MaxSizeRollBackups = -1,
                MaximumFileSize = $"{MaxTraceFileMb}MB",
                PreserveLogFileNameExtension = true,
                CountDirection = 1
            };

            PatternLayout layout = new PatternLayout
            {
                ConversionPattern = "%message%newline"
            };

            appender.Layout = layout;

            // The layout is assigned before the appender is activated, and the layout is activated
            // first.
            layout.ActivateOptions();
            appender.ActivateOptions();

            return appender;
        }
    }
}
