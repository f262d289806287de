/*
 * Tests the generic wrapper's begin and end entry points inside a traced request that TraceFolder
 * starts, then reads back the written trace line to check its frames. The first test pairs each
 * begin form with a different end form and checks frame order along with the INFO and TaskId
 * props. The second test leaves three async ends pending, checks how many spans are open,
 * completes the tasks and then checks nesting and the ASYNC trace type. Every wrapper call must
 * come after BeginRequest, and FindTrace only finds the trace after EndRequest.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Belnonia.Agent.Tracing.Contexts;
using Belnonia.Agent.Wrappers;
using Xunit;

namespace Belnonia.Agent.Tests
{
    public class GenericWrapperTests
    {
        private const string Catalog = "Shop.Services.Catalog";

        [Fact]
        public void GenericBeginsRecordTheirInfoAndEveryEndFormClosesItsSpan()
        {
            string requestId = TraceFolder.BeginRequest();
            GenericWrapper.InstrumentMethodBegin_Info(Catalog, "Find", "sku-7");
            GenericWrapper.InstrumentMethodEndObject(Catalog, "Find", new object());
            GenericWrapper.InstrumentMethodBegin_Info(Catalog, "Count", (object)42);
            GenericWrapper.InstrumentMethodEndInt(Catalog, "Count", 1);
            GenericWrapper.InstrumentMethodBegin_TaskCausality(Catalog, "Refresh", 9);
            GenericWrapper.InstrumentMethodEnd(Catalog, "Refresh");
            TraceFolder.EndRequest();

            var frames = TraceFolder.FindTrace(requestId)["stacks"];
            // Each span ends before the next begins, so the three frames are top-level siblings in
            // begin order. The Substring strips the class prefix and its dot, so
            // "Shop.Services.Catalog.Find" becomes "Find".
            Assert.Equal(new[] { "Find", "Count", "Refresh" }, frames.Select(f => ((string)f["call"]).Substring(Catalog.Length + 1)));
            Assert.Equal("sku-7", (string)frames[0]["props"]["INFO"]);
            // The boxed int 42 passed to the Info begin is expected back as the string "42".
            Assert.Equal("42", (string)frames[1]["props"]["INFO"]);
            // The TaskCausality begin stores its int argument under TaskId rather than INFO.
            Assert.Equal("9", (string)frames[2]["props"]["TaskId"]);
        }

        [Fact]
        public void AsyncEndsCloseTheSpanWhenTheTaskCompletes()
        {
            var running = new TaskCompletionSource();
            var source = new TaskCompletionSource<int>();
            // AsyncTaskMethodBuilder creates its task lazily, and it is a struct that is passed by
            // value. Reading Task here creates the task now, so the copy the wrapper receives and
            // the SetResult call below share one task.
            var builder = AsyncTaskMethodBuilder.Create();
            _ = builder.Task;

            string requestId = TraceFolder.BeginRequest();
            // The context is captured while the request is live, so its spans can still be
            // inspected after EndRequest.
            var context = CallContextManager.GetContext();
            GenericWrapper.InstrumentMethodBegin(Catalog, "LoadAsync");
            GenericWrapper.InstrumentMethodEndAsyncTask(Catalog, "LoadAsync", running.Task);
            GenericWrapper.InstrumentMethodBegin(Catalog, "PriceAsync");
            // The TaskCompletionSource itself is passed here, not its Task.
            GenericWrapper.InstrumentMethodEndAsyncTask(Catalog, "PriceAsync", source);
            GenericWrapper.InstrumentMethodBegin(Catalog, "StockAsync");
            GenericWrapper.InstrumentMethodEndAsyncMethodBuilder(Catalog, "StockAsync", builder);
            // Four spans are open: the request span from BeginRequest plus the three async spans,
            // because none of their tasks has completed yet.
            Assert.Equal(4, context.OpenSpanCount);

            // The tasks complete before EndRequest, which lets their spans close before the trace
            // is written.
            running.SetResult();
            source.SetResult(3);
            builder.SetResult();
            TraceFolder.EndRequest();

            // a span still open when the next begins is its parent
            var trace = TraceFolder.FindTrace(requestId);
            // Each async span was still open when the next began, so the frames form a chain Load,
            // then Price, then Stock, with a single child at each level.
            var load = Assert.Single(trace["stacks"]);
            var price = Assert.Single(load["stacks"]);
            var stock = Assert.Single(price["stacks"]);
            Assert.Equal(new[] { "LoadAsync", "PriceAsync", "StockAsync" }, new[] { load, price, stock }.Select(f => ((string)f["call"]).Substring(Catalog.Length + 1)));
            Assert.All(new[] { load, price, stock }, f => Assert.Equal("ASYNC", (string)f["props"]["TRACETYPE"]));
            // Completing the three tasks, followed by EndRequest, leaves no span in the context
            // open.
            Assert.True(context.GetSpans().All(s => s.IsClosed));
        }
    }
}
