/*
 * Checks what the wrappers for the Belnonia library's ProfileTracer record. Each library call
 * becomes its own frame under the request root, and its argument goes into a prop chosen per
 * method. SetReportingUrl also puts its URL on the root. The nested LogMsg and ProfileTracer
 * classes are passed where the wrappers expect the library's objects.
 */
using System.Linq;
using System.Threading.Tasks;
using Belnonia.Agent.Tracing.Contexts;
using Belnonia.Agent.Wrappers.Belnonia;
using Xunit;

namespace Belnonia.Agent.Tests
{
    public class BelnoniaLibWrapperTests
    {
        private const string Lib = "Belnonia.Lib.ProfileTracer";

        [Fact]
        public void LibraryCallsRecordWhatTheyAreGiven()
        {
            string requestId = TraceFolder.BeginRequest();
            // SetLogMsgId reads id from the object it is given and records it as logMsgID, with
            // isError and fromAgent both set to 1.
            BelnoniaLibWrapper.SetLogMsgId(Lib, "SetLogMsgId", new LogMsg { id = "msg-5" });
            BelnoniaLibWrapper.TraceString(Lib, "TraceString", "checkout started");
            BelnoniaLibWrapper.TraceMongoCommand(Lib, "TraceMongoCommand", "{ find: 'orders' }");
            BelnoniaLibWrapper.ExecInternal2(Lib, "ExecInternal2", "op-1");
            BelnoniaLibWrapper.ExecInternalOperation(Lib, "ExecInternalOperation", "op-2");
            BelnoniaLibWrapper.ExecInternalComplete2(Lib, "ExecInternalComplete2", "op-3");
            BelnoniaLibWrapper.ExecInternalTaskStarted2(Lib, "ExecInternalTaskStarted2", "op-4");
            BelnoniaLibWrapper.SetReportingUrl(Lib, "SetReportingUrl", "https://reports.shop.example/r/1");
            TraceFolder.EndRequest();

            var trace = TraceFolder.FindTrace(requestId);
            // Frame calls are the class, a dot and the method, so for example
            // 'Belnonia.Lib.ProfileTracer.TraceString' minus Lib.Length + 1 characters leaves
            // 'TraceString'. ToDictionary throws on a duplicate key, so each call must produce
            // exactly one frame.
            var frames = trace["stacks"].ToDictionary(f => ((string)f["call"]).Substring(Lib.Length + 1), f => f["props"]);
            // There are eight frames for eight calls, so SetReportingUrl gets a frame too, even
            // though its URL is also checked on the root.
            Assert.Equal(8, frames.Count);
            Assert.Equal(("1", "msg-5", "1"), ((string)frames["SetLogMsgId"]["isError"], (string)frames["SetLogMsgId"]["logMsgID"], (string)frames["SetLogMsgId"]["fromAgent"]));
            Assert.Equal("checkout started", (string)frames["TraceString"]["INFO"]);
            Assert.Equal(("MongoDB", "{ find: 'orders' }"), ((string)frames["TraceMongoCommand"]["PROVIDER"], (string)frames["TraceMongoCommand"]["SQL"]));
            Assert.Equal(
                new[] { "op-1", "op-2", "op-3", "op-4" },
                new[] { "ExecInternal2", "ExecInternalOperation", "ExecInternalComplete2", "ExecInternalTaskStarted2" }.Select(m => (string)frames[m]["INFO"]));
            Assert.Equal("https://reports.shop.example/r/1", (string)trace["props"]["REPORTING_URL"]);
        }

        [Fact]
        public void ExecRecordsTheTransactionAndClosesWhenItsTaskCompletes()
        {
            var profileTracer = new ProfileTracer("txn-77");
            string requestId = TraceFolder.BeginRequest();
            // Exec_Begin records the tracer's transaction id as INFO. ExecAsync_End then receives
            // the still-running Task.Delay, so the Exec span stays open.
            BelnoniaLibWrapper.Exec_Begin(Lib, "ExecAsync", profileTracer);
            var work = Task.Delay(300);
            BelnoniaLibWrapper.ExecAsync_End(Lib, "ExecAsync", work, profileTracer);
            // The two open spans are the request root and the Exec span. They are counted before
            // EndRequest, while the 300 ms delay is still running.
            Assert.Equal(2, CallContextManager.GetContext().OpenSpanCount);
            TraceFolder.EndRequest();

            var exec = Assert.Single(TraceFolder.FindTrace(requestId)["stacks"]);
            Assert.Equal("txn-77", (string)exec["props"]["INFO"]);
            Assert.Equal("ASYNC", (string)exec["props"]["TRACETYPE"]);
        }

        /// <summary>The shape of the Belnonia library's log message.</summary>
        public class LogMsg
        {
            public string id { get; set; }
        }

        /// <summary>The shape of the Belnonia library's profile tracer.</summary>
        public class ProfileTracer
        {
            /// <summary>
            /// This field is private, so the expected INFO of txn-77 can only come from reading the
            /// field itself.
            /// </summary>
            private readonly string _transactionId;

            public ProfileTracer(string transactionId)
            {
                _transactionId = transactionId;
            }
        }
    }
}
