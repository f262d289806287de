/*
 * Tests for the tracing agent. The first test runs a tracer with a file writer the caller supplies
 * through nested instrumented calls, then reads the JSON file back. The other tests build trace
 * contexts directly through NewContext and Open to check out-of-order span closing and how the
 * tree converter reshapes spans. Every path that builds a context calls TraceFolder.Use first.
 */
using System;
using System.IO;
using Belnonia.Agent.Configuration;
using Belnonia.Agent.Serialization;
using Belnonia.Agent.Tracing;
using Belnonia.Agent.Tracing.Contexts;
using Belnonia.Agent.Tracing.Converters;
using Belnonia.Agent.Wrappers;
using Belnonia.Agent.Writers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Belnonia.Agent.Tests
{
    public class TracerTests
    {
        [Fact]
        public void LibraryCallersOwnWriterWritesTheTraceAsJsonFile()
        {
            TraceFolder.Use();
            string folder = Path.Combine(TraceFolder.Path, "library-" + Guid.NewGuid().ToString("N"));
            string requestId = Guid.NewGuid().ToString();
            // an earlier, longer trace file of the same id
            Directory.CreateDirectory(folder);
            // The result is parsed as JSON below, so a leftover tail of this longer content would
            // make JObject.Parse fail; the writer must replace the whole file.
            File.WriteAllText(Path.Combine(folder, requestId + ".json"), new string('x', 10000));
            // The id is set before the tracer starts, and the test expects it both in the file
            // name and as props.TRACE_ID.
            CallContextManager.SetRequestId(requestId);
            var writer = new FileSystemTraceWriter(new JsonDotNetSerializer(), folder);
            new BelnoniaTracer(AgentConfig.Settings, traceWriter: writer).Start();
            // Run encloses Reindex, so the expected trace has Run as its root call and Reindex as
            // its single child frame.
            GenericWrapper.InstrumentMethodBegin("Shop.Jobs.Nightly", "Run");
            GenericWrapper.InstrumentMethodBegin("Shop.Jobs.Nightly", "Reindex");
            GenericWrapper.InstrumentMethodEnd("Shop.Jobs.Nightly", "Reindex");
            GenericWrapper.InstrumentMethodEnd("Shop.Jobs.Nightly", "Run");
            BelnoniaTracer.Finish();

            var trace = JObject.Parse(File.ReadAllText(Path.Combine(folder, requestId + ".json")));
            Assert.Equal("Shop.Jobs.Nightly.Run", (string)trace["call"]);
            Assert.Equal(requestId, (string)trace["props"]["TRACE_ID"]);
            Assert.Equal("Shop.Jobs.Nightly.Reindex", (string)Assert.Single(trace["stacks"])["call"]);
            // The writer rejects a null trace with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => writer.Write(requestId, null));
        }

        [Fact]
        public void CloseSpanFindsACallThatIsNotTheLastOpenedSpan()
        {
            var context = NewContext();
            var root = Open(context, "Shop.Root", 1, null);
            var a = Open(context, "Shop.A", 2, null);
            var b = Open(context, "Shop.B", 3, null);

            // A is the parent of B, the last opened span
            Assert.Same(a, context.CloseSpan("Shop.A", 10));
            // Closing a parent leaves its still-open child open.
            Assert.False(b.IsClosed);

            // B is neither the last opened span (C) nor one of its parents: it is found in the span list
            Open(context, "Shop.C", 4, root);
            Assert.Same(b, context.CloseSpan("Shop.B", 11));
            // An unknown call name returns null instead of throwing.
            Assert.Null(context.CloseSpan("Shop.Missing", 12));
            // Four spans were opened and A and B were closed, which leaves Root and C open.
            Assert.Equal(2, context.OpenSpanCount);
        }

        [Fact]
        public void ConverterDropsASingleSameCallChildLiftsAnIgnoredFramesChildrenAndEndsAnOpenRoot()
        {
            var context = NewContext();
            var root = Open(context, "Shop.Root", 1, null);
            // Retry (2 to 5) has exactly one child with the same call name (3 to 4), and the
            // converted Retry frame is expected to have no children.
            var retry = Open(context, "Shop.Retry", 2, root, 5);
            Open(context, "Shop.Retry", 3, retry, 4);
            var page = Open(context, "Shop.Page", 6, root, 9.5m);
            var wrapper = Open(context, "Shop.Wrapper", 6.5m, page, 9);
            // Wrapper is ignored, so its child Work is expected directly under Page.
            wrapper.SetIgnored();
            Open(context, "Shop.Work", 7, wrapper, 8);
            // Root is never closed, and the expected reqEnd of 11 is the end of Last, the latest
            // end time in the tree.
            Open(context, "Shop.Last", 10, root, 11);

            var trace = new CompositeTreeTraceConverter(AgentConfig.Settings).Convert(context);

            Assert.Equal(new[] { "Shop.Retry", "Shop.Page", "Shop.Last" }, trace.stacks.ConvertAll(f => f.call));
            Assert.Empty(trace.stacks[0].stacks);
            Assert.Equal("Shop.Work", Assert.Single(trace.stacks[1].stacks).call);
            Assert.Equal(11m, trace.reqEnd);
        }

        [Fact]
        public void SettingANullTestingContextThrows()
        {
            Assert.Throws<ArgumentNullException>(() => CallContextManager.SetTestingContext(null));
        }

        private static ITraceContext NewContext()
        {
            TraceFolder.Use();
            var context = CallContextManager.CreateContext(AgentConfig.Settings);
            // Each context gets a new random request id.
            context.RequestId = Guid.NewGuid().ToString();
            return context;
        }

        /// <summary>Opens a span under <paramref name="parent"/> (the last opened span if null), closing it at <paramref name="end"/> if given.</summary>
        private static ISpan Open(ITraceContext context, string call, decimal start, ISpan parent, decimal? end = null)
        {
            var span = new Span(call);
            span.SetStartTime(start);
            context.OpenSpan(span, parent);
            if (end.HasValue)
            {
                // The span is closed only after OpenSpan has registered it with the context.
                span.Close(end.Value);
            }

            return span;
        }
    }
}
