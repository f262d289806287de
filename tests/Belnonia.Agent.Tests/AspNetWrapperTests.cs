/*
 * Drives the System.Web wrappers in pipeline order for one request and checks that the trace is
 * written only at FinishPipelineRequest. Unlike the ASP.NET Core tests, the request id is set by
 * hand and the tracer is started directly. ProcessRequestNotificationPrivate becomes the root, and
 * each step's Begin/End pair becomes a frame under it.
 */
using System.Linq;
using Belnonia.Agent.Configuration;
using Belnonia.Agent.Tracing;
using Belnonia.Agent.Tracing.Contexts;
using Belnonia.Agent.Wrappers;
using Belnonia.Agent.Wrappers.Microsoft.AspNet;
using Xunit;

namespace Belnonia.Agent.Tests
{
    public class AspNetWrapperTests
    {
        [Fact]
        public void SystemWebPipelineStepsAreTracedAndFinishPipelineWritesTheTrace()
        {
            const string runtime = "System.Web.HttpRuntime";
            const string application = "System.Web.HttpApplication";
            var httpContext = new object();
            // A new GUID on every run stops FindTrace from matching a trace left by another test.
            string requestId = System.Guid.NewGuid().ToString();
            TraceFolder.Use();
            CallContextManager.SetRequestId(requestId);
            new BelnoniaTracer(AgentConfig.Settings).Start();
            GenericWrapper.InstrumentMethodBegin(runtime, "ProcessRequestNotificationPrivate");

            AspNetWrapper.HttpApplication_ExecuteStep_Begin(application, "ExecuteStep");
            GenericWrapper.InstrumentMethodEnd(application, "ExecuteStep");
            AspNetWrapper.HttpApplication_ExecuteStep_Begin(application, "ExecuteStepImpl", httpContext);
            GenericWrapper.InstrumentMethodEnd(application, "ExecuteStepImpl");
            AspNetWrapper.IExecutionStep_Execute_Begin(application + "+CallHandlerExecutionStep", "Execute", httpContext);
            GenericWrapper.InstrumentMethodEnd(application + "+CallHandlerExecutionStep", "Execute");
            AspNetWrapper.HttpRequest_SetRawContent_Begin("System.Web.HttpRequest", "SetRawContent", httpContext);
            GenericWrapper.InstrumentMethodEnd("System.Web.HttpRequest", "SetRawContent");
            // None of the step Ends closes the root, which never gets an End, so no trace exists
            // yet.
            Assert.Null(TraceFolder.FindTrace(requestId));

            // FinishPipelineRequest receives the same httpContext object and writes the trace even
            // though the root was never ended. FindTrace right afterwards shows the write has
            // finished before the call returns.
            AspNetWrapper.SetLogMsgHttpRuntime_FinishPipelineRequestID_Begin(runtime, "FinishPipelineRequest", httpContext);

            var trace = TraceFolder.FindTrace(requestId);
            Assert.Equal(runtime + ".ProcessRequestNotificationPrivate", (string)trace["call"]);
            // Frames keep their call order, and the nested step type is named with '+', as in a
            // CLR nested type name.
            Assert.Equal(
                new[] { application + ".ExecuteStep", application + ".ExecuteStepImpl", application + "+CallHandlerExecutionStep.Execute", "System.Web.HttpRequest.SetRawContent" },
                trace["stacks"].Select(f => (string)f["call"]));
        }
    }
}
