using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Belnonia.Agent.Configuration;
using Belnonia.Agent.Extensions;
using Belnonia.Agent.Logging;
using Belnonia.Agent.Serialization;
using Belnonia.Agent.Tracing;

namespace Belnonia.Agent.Writers
{
    /// <summary>
    /// Writer which writes Spans to the file system.
    /// </summary>
    public class FileSystemSpanWriter : ISpanWriter
    {
        private readonly string _path;

        /// <inheritdoc />
        public ISerializer Serializer { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="FileSystemSpanWriter"/> class.
        /// </summary>
        /// <param name="serializer">The <see cref="ISerializer"/> to use when writing spans.</param>
        /// <param name="path">The path to where spans will be written.</param>
        /// <exception cref="ArgumentNullException">path
        /// or
        /// serializer</exception>
        public FileSystemSpanWriter(ISerializer serializer, string path)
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

        /// <summary>
        /// Write the specified <paramref name="obj"/>.
        /// </summary>
        /// <param name="id">Unique Identifier of the <paramref name="obj"/>.</param>
        /// <param name="obj"><see cref="T:ISpan"/>s to write to output destination.</param>
        /// <exception cref="ArgumentNullException">obj</exception>
        public async Task<string> WriteAsync(string id, List<ISpan> obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException(nameof(obj));
            }

            // The "_spans" suffix keeps this name apart from the trace file for the same id. For
            // example, a cleaned id "abc" with extension ".json" gives "abc_spans.json".
            string file = $"{id.CleanFileNameString()}_spans{Serializer.FileExtension}";
            string fullPath = Path.Combine(_path, file);

            if (AgentConfig.Settings?.EnableDebugging ?? false)
            {
                AgentLog.Debug($"FileSystemSpanWriterService WriteAsync - Writing {fullPath} ({Thread.CurrentThread.ManagedThreadId}/{Process.GetCurrentProcess().Id})");
            }

            // does the requested path exist?
            if (!Directory.Exists(_path))
            {
                Directory.CreateDirectory(_path);
            }

            // In debug mode, each span with a parent gets a DEBUG_PARENT prop holding the parent's
            // Call. This changes the spans passed in, so the caller's list sees the new prop.
            if (AgentConfig.Settings?.EnableDebugging ?? false)
            {
                foreach (ISpan x in obj)
                {
                    if (x.Parent != null)
                    {
                        if (x.props == null)
                        {
                            x.props = new Dictionary<string, string>();
                        }

                        x.props["DEBUG_PARENT"] = x.Parent.Call;
                    }
                }
            }

            // FileMode.Create overwrites an earlier file for the same id. FileShare.Read lets
            // readers open the file while it is being written.
            using (FileStream fs = new FileStream(fullPath, FileMode.Create, FileAccess.Write, FileShare.Read))
            using (StreamWriter sw = new StreamWriter(fs, Encoding.UTF8))
            {
                // write a new line describing the event
                await sw.WriteLineAsync(Serializer.Serialize(obj)).ConfigureAwait(true);
                await sw.FlushAsync().ConfigureAwait(true);
            }

            return fullPath;
        }
    }
}
