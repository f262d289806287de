using System;
using System.IO;
using System.Linq;
using Belnonia.Agent.Configuration;
using Belnonia.Agent.Tracing.Contexts;
using Newtonsoft.Json.Linq;

namespace Belnonia.Agent.Tests
{
    /// <summary>
    /// The one trace folder of a test run: the log4net trace writer keeps the first folder it is given for the process,
    /// so every test points the agent at this folder and finds its own trace by its TRACE_ID.
    /// </summary>
    internal static class TraceFolder
    {
        /// <summary>
        /// A GUID makes the folder unique to this test run.
        /// </summary>
        public static readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "belnonia-tests-" + Guid.NewGuid().ToString("N"));

        public const string Hosting = "Microsoft.AspNetCore.Hosting.Internal.HostingApplication";

        static TraceFolder()
        {
            // Created once, the first time the class is used.
            Directory.CreateDirectory(Path);
        }

        /// <summary>Points the agent's settings at the trace folder.</summary>
        public static void Use()
        {
            // Changes the shared settings object; every request begun here calls this first.
            AgentConfig.Settings.WorkingDirectoryOverride = Path;
        }

        /// <summary>Starts a traced ASP.NET Core request as the host does and returns its request id.</summary>
        public static string BeginRequest()
        {
            Use();
            // The host begin creates the call context whose request id is read next.
            Wrappers.Microsoft.AspNetCore.AspNetCoreWrapper.HostingApplication_ProcessRequestAsync_Begin(Hosting, "ProcessRequestAsync");
            return CallContextManager.GetRequestId();
        }

        /// <summary>Ends the traced request with a completed task, which writes its trace.</summary>
        public static void EndRequest()
        {
            Wrappers.Microsoft.AspNetCore.AspNetCoreWrapper.HostingApplication_ProcessRequestAsync_End(Hosting, "ProcessRequestAsync", System.Threading.Tasks.Task.CompletedTask);
        }

        /// <summary>
        /// Traces a request in which each wrapper call begins a span that the host then ends with
        /// Wrappers.GenericWrapper.InstrumentMethodEnd, and returns the props of each top-level frame.
        /// </summary>
        public static JToken[] TraceWrapperCalls(params (string ClassName, string MethodName, Action Begin)[] calls)
        {
            string requestId = BeginRequest();
            foreach (var call in calls)
            {
                call.Begin();
                Wrappers.GenericWrapper.InstrumentMethodEnd(call.ClassName, call.MethodName);
            }
            EndRequest();
            // Only the props of top-level frames are returned.
            return FindTrace(requestId)["stacks"].Select(f => f["props"]).ToArray();
        }

        /// <summary>The trace line written for <paramref name="requestId"/>, or null.</summary>
        public static JObject FindTrace(string requestId)
        {
            // Only trace files matching "*#*.log" are read.
            foreach (var file in Directory.GetFiles(Path, "*#*.log"))
            {
                // FileShare.ReadWrite lets the file be read while the writer still holds it open.
                using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(stream))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Each line is a log prefix up to "> ", followed by the trace JSON.
                        var trace = JObject.Parse(line.Substring(line.IndexOf("> ", StringComparison.Ordinal) + 2));
                        // Lines without props are skipped instead of throwing.
                        if ((string)trace["props"]?["TRACE_ID"] == requestId)
                        {
                            return trace;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>The trace line for <paramref name="requestId"/>, once the agent has written it.</summary>
        public static JObject WaitForTrace(string requestId)
        {
            JObject trace = null;
            // Polls up to 100 times at 100 ms, about 10 seconds, and returns null if the trace
            // never appears.
            for (int i = 0; i < 100 && (trace = FindTrace(requestId)) == null; i++)
            {
                System.Threading.Thread.Sleep(100);
            }

            return trace;
        }

        /// <summary>Every frame of <paramref name="trace"/> whose call is <paramref name="call"/>.</summary>
        public static JObject[] Frames(JObject trace, string call)
        {
            // Searches every nesting level, not only top-level frames.
            return trace.Descendants().OfType<JObject>().Where(x => (string)x["call"] == call).ToArray();
        }
    }
}
