using System.Linq;
using Belnonia.Agent.Wrappers;
using Xunit;

namespace Belnonia.Agent.Tests
{
    public class AspNetCoreRequestTests
    {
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
    }
}
