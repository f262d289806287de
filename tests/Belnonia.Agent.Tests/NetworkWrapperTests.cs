/*
 * Tests the network wrappers for HttpWebRequest, WebClient and TcpClient. Two classes share the
 * name WebRequestWrapper, so aliases tell them apart. The HttpBegins table pairs each
 * HttpWebRequest method name with its begin entry point. The first test nests every begin in the
 * table under a WebClient span and closes each one with LegacyMethods_End. The second calls the
 * WebClient-namespace wrapper's begins with a unique method name and counts the matching lines in
 * the agent log. The third checks the INFO text that each TcpClient Connect overload records.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Belnonia.Agent.Wrappers;
using Belnonia.Agent.Wrappers.Microsoft;
using Xunit;
using HttpWebRequestWrapper = Belnonia.Agent.Wrappers.Microsoft.Http.WebRequestWrapper;
using LoggingWebRequestWrapper = Belnonia.Agent.Wrappers.Microsoft.WebClient.WebRequestWrapper;

namespace Belnonia.Agent.Tests
{
    public class NetworkWrapperTests
    {
        private const string WebRequest = "System.Net.HttpWebRequest";

        /// <summary>
        /// The order of this table is the frame order asserted in the WebClient test. Its length,
        /// seven, is also the line count the logging test expects from its seven hand-written
        /// calls, so an entry added here also needs a matching call in that test.
        /// </summary>
        private static readonly (string Method, Action<string, string, object> Begin)[] HttpBegins =
        {
            ("GetRequestStream", HttpWebRequestWrapper.GetRequestStream_Begin),
            ("BeginGetRequestStream", HttpWebRequestWrapper.BeginGetRequestStream_Begin),
            ("GetResponse", HttpWebRequestWrapper.GetResponse_Begin),
            ("BeginGetResponse", HttpWebRequestWrapper.BeginGetResponse_Begin),
            ("ProcessResponse", HttpWebRequestWrapper.ProcessResponse_Begin),
            ("ReadStartNextRequest", HttpWebRequestWrapper.ReadStartNextRequest_Begin),
            ("ParseResponseData", HttpWebRequestWrapper.ParseResponseData_Begin),
        };

        [Fact]
        public void WebClientCallHoldsTheWebRequestSpansThatLegacyEndCloses()
        {
            string requestId = TraceFolder.BeginRequest();
            // The DownloadString span opened here is the parent of every web request span below.
            Belnonia.Agent.Wrappers.Microsoft.Http.WebClientWrapper.WebClientMethodStarted("System.Net.WebClient", "DownloadString");
            foreach (var (method, begin) in HttpBegins)
            {
                begin(WebRequest, method, null);
                // Each web request span is closed before the next begins, so all seven become
                // siblings under the WebClient span.
                HttpWebRequestWrapper.LegacyMethods_End(WebRequest, method);
            }
            // The WebClient span is closed by the generic end rather than a WebClient-specific
            // one.
            GenericWrapper.InstrumentMethodEnd("System.Net.WebClient", "DownloadString");
            TraceFolder.EndRequest();

            var webClient = Assert.Single(TraceFolder.FindTrace(requestId)["stacks"]);
            Assert.Equal("System.Net.WebClient.DownloadString", (string)webClient["call"]);
            // The expected calls are "System.Net.HttpWebRequest.GetRequestStream" through
            // "System.Net.HttpWebRequest.ParseResponseData", in table order.
            Assert.Equal(HttpBegins.Select(b => WebRequest + "." + b.Method), webClient["stacks"].Select(f => (string)f["call"]));
        }

        [Fact]
        public void WebClientVersionOfWebRequestWrapperWritesEachCallToTheAgentLog()
        {
            // No request is begun here. Use only points the settings at the shared folder where
            // the agent log is read below.
            TraceFolder.Use();
            // A fresh GUID in the method name keeps lines from other tests in the shared log out
            // of the Contains filter below.
            string method = "Get" + Guid.NewGuid().ToString("N");
            LoggingWebRequestWrapper.GetRequestStream_Begin(WebRequest, method, null);
            LoggingWebRequestWrapper.BeginGetRequestStream_Begin(WebRequest, method, null);
            LoggingWebRequestWrapper.GetResponse_Begin(WebRequest, method, null);
            LoggingWebRequestWrapper.BeginGetResponse_Begin(WebRequest, method, null);
            LoggingWebRequestWrapper.ProcessResponse_Begin(WebRequest, method, null);
            LoggingWebRequestWrapper.ReadStartNextRequest_Begin(WebRequest, method, null);
            LoggingWebRequestWrapper.ParseResponseData_Begin(WebRequest, method, null);

            var lines = File.ReadAllLines(Path.Combine(TraceFolder.Path, "belnonia-agent.txt")).Where(l => l.Contains(method)).ToArray();
            Assert.Equal(HttpBegins.Length, lines.Length);
            // Every matching line must carry the " Debug (" marker.
            Assert.All(lines, l => Assert.Contains(" Debug (", l));
            // The last matching line comes from the last call made, so lines appear in call order,
            // for example "... ParseResponseData_Begin - System.Net.HttpWebRequest.Get<guid>".
            Assert.EndsWith("ParseResponseData_Begin - " + WebRequest + "." + method, lines.Last());
        }

        [Fact]
        public void TcpConnectsRecordWhereTheyConnect()
        {
            const string tcp = "System.Net.Sockets.TcpClient";
            string requestId = TraceFolder.BeginRequest();
            // Each connect begin is closed by the generic end before the next one starts, giving
            // four top-level frames in this order.
            TcpClientWrapper.TcpClient_Connect_ArgString(tcp, "Connect", "db.shop.example");
            GenericWrapper.InstrumentMethodEnd(tcp, "Connect");
            TcpClientWrapper.TcpClient_Connect_ArgIP(tcp, "Connect", IPAddress.Loopback);
            GenericWrapper.InstrumentMethodEnd(tcp, "Connect");
            TcpClientWrapper.TcpClient_Connect_ArgIP(tcp, "Connect", new[] { IPAddress.Loopback, null, IPAddress.IPv6Loopback });
            GenericWrapper.InstrumentMethodEnd(tcp, "Connect");
            TcpClientWrapper.TcpClient_Connect_ArgIPE(tcp, "Connect", new IPEndPoint(IPAddress.Loopback, 5432));
            GenericWrapper.InstrumentMethodEnd(tcp, "Connect");
            TraceFolder.EndRequest();

            Assert.Equal(
                new[] { "db.shop.example", "127.0.0.1", "127.0.0.1, ::1", "127.0.0.1:5432" },
                TraceFolder.FindTrace(requestId)["stacks"].Select(f => (string)f["props"]["INFO"]));
        }
    }
}
