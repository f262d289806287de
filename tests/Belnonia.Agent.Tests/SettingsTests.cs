/*
 * Tests behaviour controlled by AgentConfig.Settings, so every test here writes process-wide state
 * and joins the GlobalSettings collection. WithSettings swaps in a whole settings object for one
 * request and restores the previous one afterwards. TraceRequest begins and ends each named call
 * in turn, making each one a top-level span. The tests cover the debugging spans file, disabled
 * tracing, disabled trace output, kept ignored frames and truncation at a maximum frame count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Belnonia.Agent.Configuration;
using Belnonia.Agent.Serialization;
using Belnonia.Agent.Tracing;
using Belnonia.Agent.Tracing.Contexts;
using Belnonia.Agent.Wrappers;
using Belnonia.Agent.Writers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Belnonia.Agent.Tests
{
    [Collection(GlobalSettings.Name)]
    public class SettingsTests
    {
        [Fact]
        public void DebuggingWritesTheSpansFileWithEachSpansParent()
        {
            // the folder BelnoniaTracer.Start names; on Linux it is a relative path with backslashes in its name
            const string spansFolder = @"C:\ProgramData\Belnonia\Agent\Spans";
            // The id is declared outside the try so it is still in scope for reading the spans
            // file after the finally block.
            string requestId;
            // This flag is set on the shared settings object itself, and the finally turns it off
            // so a failure cannot leave debugging on for later tests.
            AgentConfig.Settings.EnableDebugging = true;
            try
            {
                requestId = TraceFolder.BeginRequest();
                // an earlier, longer spans file of the same request
                Directory.CreateDirectory(spansFolder);
                // The 1,048,576-character filler sits at the same path. JArray.Parse below
                // succeeds only if the spans written over it replaced the whole file, because any
                // leftover x's would break the JSON.
                File.WriteAllText(Path.Combine(spansFolder, requestId + "_spans.json"), new string('x', 1 << 20));
                GenericWrapper.InstrumentMethodBegin("Shop.Controllers.HomeController", "Index");
                GenericWrapper.InstrumentMethodEnd("Shop.Controllers.HomeController", "Index");
                TraceFolder.EndRequest();
            }
            finally
            {
                AgentConfig.Settings.EnableDebugging = false;
            }

            string file = Path.Combine(spansFolder, requestId + "_spans.json");
            var spans = JArray.Parse(File.ReadAllText(file));
            File.Delete(file);
            var inner = spans.Single(s => (string)s["Call"] == "Shop.Controllers.HomeController.Index");
            // The parent recorded for Index is the hosting request span,
            // "…HostingApplication.ProcessRequestAsync".
            Assert.Equal(TraceFolder.Hosting + ".ProcessRequestAsync", (string)inner["props"]["DEBUG_PARENT"]);
            // Two spans are expected: the request span and Index.
            Assert.Equal(2, spans.Count);

            // With AgentConfig.Settings set to null, FileSystemSpanWriter is still expected to
            // write a one-span file and return a path that exists.
            string written = WithSettings(null, () => new FileSystemSpanWriter(new JsonDotNetSerializer(), TraceFolder.Path).WriteAsync(requestId, new List<ISpan> { new Span("Shop.A.One") }).GetAwaiter().GetResult());
            Assert.True(File.Exists(written));
        }

        [Fact]
        public void DisableTracingCreatesNoContextAndWritesNothing()
        {
            string requestId = WithSettings(new BelnoniaAgentSettings { DisableTracing = true }, () =>
            {
                string id = TraceFolder.BeginRequest();
                // With tracing disabled, BeginRequest creates no call context, and EndRequest then
                // writes no trace.
                Assert.Null(CallContextManager.GetContext());
                TraceFolder.EndRequest();
                return id;
            });

            Assert.Null(TraceFolder.FindTrace(requestId));
        }

        [Fact]
        public void DisableTraceOutputTracesButWritesNothing()
        {
            // The calls still pass through the wrappers, but no trace line may reach the log.
            string requestId = WithSettings(new BelnoniaAgentSettings { DisableTraceOutput = true }, () => TraceRequest("Shop.Controllers.HomeController.Index"));

            Assert.Null(TraceFolder.FindTrace(requestId));
        }

        [Fact]
        public void KeepIgnoredFramesKeepsAnIgnoredSpanInTheTrace()
        {
            // An SslStream call is expected to be kept as a frame and marked IGNORED "true".
            string requestId = WithSettings(new BelnoniaAgentSettings { KeepIgnoredFrames = true }, () => TraceRequest("System.Net.Security.SslStream.AuthenticateAsClient"));

            var frame = Assert.Single(TraceFolder.FindTrace(requestId)["stacks"]);
            Assert.Equal("System.Net.Security.SslStream.AuthenticateAsClient", (string)frame["call"]);
            Assert.Equal("true", (string)frame["props"]["IGNORED"]);
        }

        [Fact]
        public void MaximumFrameCountTruncatesTheTrace()
        {
            // With a limit of 2 and three calls, One and Two are kept and Three is replaced by the
            // truncation frame, and the trace props gain TRUNCATED "true".
            string requestId = WithSettings(new BelnoniaAgentSettings { MaximumFrameCount = 2 }, () => TraceRequest("Shop.A.One", "Shop.A.Two", "Shop.A.Three"));

            var trace = TraceFolder.FindTrace(requestId);
            Assert.Equal(new[] { "Shop.A.One", "Shop.A.Two", "Maximum Frame Count Reached - Trace Truncated" }, trace["stacks"].Select(f => (string)f["call"]));
            Assert.Equal("true", (string)trace["props"]["TRUNCATED"]);

            // reached among the children of a top-level span, which keeps the children it has
            string nestedId = WithSettings(new BelnoniaAgentSettings { MaximumFrameCount = 3 }, () =>
            {
                string id = TraceFolder.BeginRequest();
                GenericWrapper.InstrumentMethodBegin("Shop.A", "Outer");
                foreach (string method in new[] { "One", "Two", "Three", "Four" })
                {
                    GenericWrapper.InstrumentMethodBegin("Shop.A", method);
                    GenericWrapper.InstrumentMethodEnd("Shop.A", method);
                }
                GenericWrapper.InstrumentMethodEnd("Shop.A", "Outer");
                TraceFolder.EndRequest();
                return id;
            });
            var stacks = TraceFolder.FindTrace(nestedId)["stacks"];
            Assert.Equal(new[] { "Shop.A.Outer", "Maximum Frame Count Reached - Trace Truncated" }, stacks.Select(f => (string)f["call"]));
            Assert.Equal(new[] { "Shop.A.One", "Shop.A.Two", "Shop.A.Three" }, stacks[0]["stacks"].Select(f => (string)f["call"]));
        }

        /// <summary>
        /// The whole settings object is replaced, and it may be null. The finally restores the
        /// saved object even when the request throws, so later tests see the original settings.
        /// </summary>
        private static string WithSettings(BelnoniaAgentSettings settings, Func<string> request)
        {
            var saved = AgentConfig.Settings;
            AgentConfig.Settings = settings;
            try
            {
                return request();
            }
            finally
            {
                AgentConfig.Settings = saved;
            }
        }

        /// <summary>A traced request whose inner calls are begun and ended one after another.</summary>
        private static string TraceRequest(params string[] calls)
        {
            string requestId = TraceFolder.BeginRequest();
            foreach (string call in calls)
            {
                // The call is split at its last dot, so "Shop.A.One" gives class "Shop.A" and
                // method "One". A call with no dot gives -1 here, and Substring then throws.
                int dot = call.LastIndexOf('.');
                GenericWrapper.InstrumentMethodBegin(call.Substring(0, dot), call.Substring(dot + 1));
                GenericWrapper.InstrumentMethodEnd(call.Substring(0, dot), call.Substring(dot + 1));
            }
            TraceFolder.EndRequest();
            return requestId;
        }
    }
}
