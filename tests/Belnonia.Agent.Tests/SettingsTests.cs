using System.IO;
using System.Linq;
using Belnonia.Agent.Configuration;
using Belnonia.Agent.Wrappers;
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
            string requestId;
            AgentConfig.Settings.EnableDebugging = true;
            try
            {
                requestId = TraceFolder.BeginRequest();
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
            Assert.Equal(TraceFolder.Hosting + ".ProcessRequestAsync", (string)inner["props"]["DEBUG_PARENT"]);
            Assert.Equal(2, spans.Count);
        }
    }
}
