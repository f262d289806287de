using System;
using System.Linq;
using Belnonia.Agent.Wrappers;
using Xunit;

namespace Belnonia.Agent.Tests
{
    public class AspNetCoreRequestTests
    {
        private const string Mvc = "Microsoft.AspNetCore.Mvc.Internal.MvcCoreDiagnosticSourceExtensions";

        [Fact]
        public void TracedRequestWritesOneJsonLineWithTheInnerFrame()
        {
            string requestId = TraceFolder.BeginRequest();
            GenericWrapper.InstrumentMethodBegin("Shop.Controllers.HomeController", "Index");
            GenericWrapper.InstrumentMethodEnd("Shop.Controllers.HomeController", "Index");
            TraceFolder.EndRequest();

            var trace = TraceFolder.FindTrace(requestId);
            Assert.NotNull(trace);
            Assert.Equal(TraceFolder.Hosting + ".ProcessRequestAsync", (string)trace["call"]);
            Assert.Equal("WEBAPP", (string)trace["props"]["TRACETYPE"]);
            Assert.False(string.IsNullOrEmpty(requestId));
            var inner = Assert.Single(trace["stacks"]);
            Assert.Equal("Shop.Controllers.HomeController.Index", (string)inner["call"]);
            Assert.True((decimal)trace["reqEnd"] >= (decimal)trace["reqBegin"]);
        }

        [Fact]
        public void ExceptionCaughtInAnInnerMethodIsInTheTrace()
        {
            string requestId = TraceFolder.BeginRequest();
            GenericWrapper.InstrumentMethodBegin("Shop.Services.Catalog", "Load");
            try
            {
                ThrowCatalogOffline();
            }
            catch (InvalidOperationException)
            {
            }
            GenericWrapper.InstrumentMethodEnd("Shop.Services.Catalog", "Load");
            TraceFolder.EndRequest();

            var exception = Assert.Single(TraceFolder.FindTrace(requestId)["exceptions"]);
            Assert.Equal("System.InvalidOperationException: catalog offline", (string)exception["Exception"]);
            Assert.Contains(exception["Frames"], f => ((string)f["Method"]).Contains(nameof(ThrowCatalogOffline)));
        }

        [Fact]
        public void ConverterComponentsRenameCleanupAndLiftBeforeActionOntoTheRoot()
        {
            string requestId = TraceFolder.BeginRequest();
            GenericWrapper.InstrumentMethodBegin_Info(Mvc, "BeforeAction", "Shop.Controllers.HomeController.Index");
            GenericWrapper.InstrumentMethodEnd(Mvc, "BeforeAction");
            GenericWrapper.InstrumentMethodBegin("System.Net.Http.HttpClient", "HandleFinishSendAsyncCleanup");
            GenericWrapper.InstrumentMethodEnd("System.Net.Http.HttpClient", "HandleFinishSendAsyncCleanup");
            TraceFolder.EndRequest();

            var trace = TraceFolder.FindTrace(requestId);
            Assert.Equal("Shop.Controllers.HomeController.Index", (string)trace["props"]["INFO"]);
            var frame = Assert.Single(trace["stacks"]);
            Assert.Equal("Request cleanup", (string)frame["call"]);
        }

        private static void ThrowCatalogOffline()
        {
            throw new InvalidOperationException("catalog offline");
        }
    }
}
