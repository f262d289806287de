using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Belnonia.Agent.Configuration;
using Belnonia.Agent.Extensions;
using Belnonia.Agent.Logging;
using Belnonia.Agent.Serialization;
using Belnonia.Agent.Tracing;

namespace Belnonia.Agent.Writers
{
    /// <summary>
    /// Writer which writes trace log entries to the file system.
    /// </summary>
    public class FileSystemTraceWriter : ITraceWriter
    {
        private readonly string _path;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileSystemTraceWriter"/> class.
        /// </summary>
        /// <param name="serializer">The <see cref="ISerializer"/> to use when writing to the file system.</param>
        /// <param name="path">The path writes will be done to.</param>
        /// <exception cref="ArgumentNullException">
        /// path
        /// or
        /// serializer
        /// </exception>
        public FileSystemTraceWriter(ISerializer serializer, string path)
        {
            // Whitespace-only paths are rejected as well, and they also raise
            // ArgumentNullException.
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentNullException(nameof(path));
            }

            _path = path;

            Serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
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

            // No suffix is added here, so a cleaned id "abc" with extension ".json" gives
            // "abc.json". The span writer adds "_spans" to keep its own file apart.
            string file = $"{id.CleanFileNameString()}{Serializer.FileExtension}";
            string fullPath = Path.Combine(_path, file);    

            if (AgentConfig.Settings?.EnableDebugging ?? false)
            {
                AgentLog.Debug($"FileSystemTraceWriterService WriteAsync - Writing {fullPath} ({Thread.CurrentThread.ManagedThreadId}/{Process.GetCurrentProcess().Id})");
            }

            // does the requested path exist?
            if (!Directory.Exists(_path))
            {
                Directory.CreateDirectory(_path);
            }

            // Each write replaces any earlier file for the same id. The file holds a single
            // serialized trace line.
            using (FileStream fs = new FileStream(fullPath, FileMode.Create, FileAccess.Write, FileShare.Read))
            using (StreamWriter sw = new StreamWriter(fs, Encoding.UTF8))
            {
                // write a new line describing the event
                sw.WriteLine(Serializer.Serialize(obj));
                sw.Flush();
            }
        }

        #endregion
    }
}
