/*
 * Tests HttpClientWrapper's SendAsync spans when the response is still pending as the traced
 * request ends. TraceSendAsync starts a loopback HttpListener that answers 201 with an
 * X-BelnoniaID header after a pause. It sends through a real HttpClient between SendAsync_Begin
 * and SendAsync_End and ends the request before the answer arrives. It then waits for the listener
 * to finish and reads the trace. The other tests cover a send cancelled during the request's end,
 * fifty sends that never complete, and StateMachineEnd closing a span only for the method it is
 * listed for.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Belnonia.Agent.Tracing.Contexts;
using Belnonia.Agent.Wrappers;
using Belnonia.Agent.Wrappers.Microsoft.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Belnonia.Agent.Tests
{
    public class HttpClientTests
    {
        private const string HttpClient = "System.Net.Http.HttpClient";

        [Fact]
        public async Task PendingSendAsyncGetsTheResponseDetailsOnItsFrame()
        {
            var (trace, url) = await TraceSendAsync(underGetAsync: false);

            var frame = Assert.Single(trace["stacks"]);
            Assert.Equal(HttpClient + ".SendAsync", (string)frame["call"]);
            AssertResponseDetails(frame, url);
        }

        [Fact]
        public async Task PendingSendAsyncUnderGetAsyncPutsTheDetailsOnTheParent()
        {
            var (trace, url) = await TraceSendAsync(underGetAsync: true);

            var frame = Assert.Single(trace["stacks"]);
            Assert.Equal(HttpClient + ".GetAsync", (string)frame["call"]);
            AssertResponseDetails(frame, url);
            // Frames searches the whole tree, so no SendAsync frame may appear at any depth once
            // the send runs under GetAsync.
            Assert.Empty(TraceFolder.Frames(trace, HttpClient + ".SendAsync"));
        }

        [Fact]
        public void PendingSendAsyncCancelledWhileTheRequestEndsIsClosedAndTheTraceWritten()
        {
            var send = new TaskCompletionSource<HttpResponseMessage>();
            string requestId = TraceFolder.BeginRequest();
            HttpClientWrapper.SendAsync_Begin(HttpClient, "SendAsync");
            HttpClientWrapper.SendAsync_End(HttpClient, "SendAsync", send.Task);
            // the send times out while the request's end waits for it
            _ = Task.Delay(300).ContinueWith(_ => send.SetCanceled());
            // EndRequest runs on this thread. The test expects it to return once the delayed
            // cancellation arrives and to write a SendAsync frame.
            TraceFolder.EndRequest();

            var frame = Assert.Single(TraceFolder.FindTrace(requestId)["stacks"]);
            Assert.Equal(HttpClient + ".SendAsync", (string)frame["call"]);
        }

        [Fact]
        public void PendingSendsPastTheSixtySecondWaitStillLetTheTraceBeWritten()
        {
            string requestId = TraceFolder.BeginRequest();
            for (int i = 0; i < 50; i++)
            {
                HttpClientWrapper.SendAsync_Begin(HttpClient, "SendAsync");
                // Each TaskCompletionSource is discarded at once, so these fifty send tasks can
                // never complete.
                HttpClientWrapper.SendAsync_End(HttpClient, "SendAsync", new TaskCompletionSource<HttpResponseMessage>().Task);
            }

            // EndRequest runs on a pool thread so the test can bound it. Wait returns false if 90
            // seconds pass, which fails the assertion; after that the trace must still exist.
            Assert.True(Task.Run(TraceFolder.EndRequest).Wait(TimeSpan.FromSeconds(90)));
            Assert.NotNull(TraceFolder.FindTrace(requestId));
        }

        [Fact]
        public void StateMachineEndClosesOnlyThePrimaryMethodItIsListedFor()
        {
            TraceFolder.BeginRequest();
            GenericWrapper.InstrumentMethodBegin(HttpClient, "GetStringAsync");
            // After the begin, the context holds two open spans: the request span and
            // GetStringAsync.
            var context = CallContextManager.GetContext();

            GenericWrapper.StateMachineEnd("Shop.Services.Catalog", "LoadCore");
            // StateMachineEnd for a class and method that do not match leaves both spans open.
            Assert.Equal(2, context.OpenSpanCount);

            GenericWrapper.StateMachineEnd(HttpClient, "GetStringAsyncCore");
            // The state machine end for GetStringAsyncCore closes the span of GetStringAsync,
            // leaving only the request span.
            Assert.Equal(1, context.OpenSpanCount);
            Assert.True(context.GetSpans().Single(s => s.Call == HttpClient + ".GetStringAsync").IsClosed);
            TraceFolder.EndRequest();
        }

        private static void AssertResponseDetails(JToken frame, string url)
        {
            // The status code is expected as the string "201" and the method as "GET". The
            // downstream id is copied from the listener's X-BelnoniaID response header.
            Assert.Equal("201", (string)frame["props"]["STATUS"]);
            Assert.Equal("GET", (string)frame["props"]["METHOD"]);
            Assert.Equal(url, (string)frame["props"]["URL"]);
            Assert.Equal("downstream-42", (string)frame["props"]["X-BelnoniaID"]);
        }

        /// <summary>
        /// A traced request that sends through the wrappers to a listener answering 201 after a pause,
        /// ending the request right after SendAsync_End while the response is still pending.
        /// </summary>
        private static async Task<(JObject Trace, string Url)> TraceSendAsync(bool underGetAsync)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/stock";
            probe.Stop();

            using var listener = new HttpListener();
            listener.Prefixes.Add(url.Replace("stock", ""));
            listener.Start();
            var serving = Task.Run(async () =>
            {
                var context = await listener.GetContextAsync();
                // The pause keeps the send pending past EndRequest, which the assertion before
                // EndRequest relies on.
                await Task.Delay(300);
                context.Response.StatusCode = 201;
                context.Response.Headers["X-BelnoniaID"] = "downstream-42";
                context.Response.Close();
            });

            using var client = new System.Net.Http.HttpClient();
            string requestId = TraceFolder.BeginRequest();
            if (underGetAsync)
            {
                // GetAsync begins before SendAsync, so the SendAsync span opens beneath it.
                GenericWrapper.InstrumentMethodBegin(HttpClient, "GetAsync");
            }
            HttpClientWrapper.SendAsync_Begin(HttpClient, "SendAsync");
            var send = client.SendAsync(new HttpRequestMessage(HttpMethod.Get, url));
            HttpClientWrapper.SendAsync_End(HttpClient, "SendAsync", send);
            if (underGetAsync)
            {
                // GetAsync ends with the same still-pending send task.
                GenericWrapper.InstrumentMethodEndAsyncTask(HttpClient, "GetAsync", send);
            }
            // If the response had already arrived, the pending-response path would not be
            // exercised.
            Assert.False(send.IsCompleted);
            TraceFolder.EndRequest();

            // The trace is read only after the listener has answered and closed the response.
            await serving;
            return (TraceFolder.FindTrace(requestId), url);
        }
    }
}
