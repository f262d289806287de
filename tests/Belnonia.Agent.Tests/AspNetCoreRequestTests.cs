/*
 * Tests that call the ASP.NET Core wrappers by hand, the way instrumented code would, and then
 * read back the JSON trace written for each request id. Most tests wrap their calls between
 * TraceFolder.BeginRequest, which returns the request id and opens the hosting root, and
 * TraceFolder.EndRequest. Each Begin/End pair in between becomes an entry under the root's stacks.
 * FindTrace returns null when no trace was written for an id, and several tests rely on that.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Belnonia.Agent.Tracing.Contexts;
using Belnonia.Agent.Wrappers;
using Belnonia.Agent.Wrappers.Microsoft.AspNetCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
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
            // Single fails unless exactly one frame sits under the root, so the Index pair must
            // produce one frame and nothing else.
            var inner = Assert.Single(trace["stacks"]);
            Assert.Equal("Shop.Controllers.HomeController.Index", (string)inner["call"]);
            Assert.True((decimal)trace["reqEnd"] >= (decimal)trace["reqBegin"]);
        }

        [Fact]
        public void RequestStillRunningAtTheEndIsWrittenOnceItsTaskCompletes()
        {
            var request = new TaskCompletionSource();
            string requestId = TraceFolder.BeginRequest();
            GenericWrapper.InstrumentMethodBegin("Shop.Controllers.HomeController", "Index");
            GenericWrapper.InstrumentMethodEnd("Shop.Controllers.HomeController", "Index");
            // Passing an unfinished task to the End hook ends the call without writing the trace,
            // so nothing can be found for the id yet.
            AspNetCoreWrapper.HostingApplication_ProcessRequestAsync_End(TraceFolder.Hosting, "ProcessRequestAsync", request.Task);
            Assert.Null(TraceFolder.FindTrace(requestId));

            request.SetResult();

            // WaitForTrace is used instead of FindTrace because the write follows the task's
            // completion and does not have to happen inside SetResult.
            var trace = TraceFolder.WaitForTrace(requestId);
            Assert.Equal("WEBAPP", (string)trace["props"]["TRACETYPE"]);
            Assert.Equal("Shop.Controllers.HomeController.Index", (string)Assert.Single(trace["stacks"])["call"]);
        }

        [Fact]
        public void MvcActionHooksPutTheRequestDetailsOnTheTraceRoot()
        {
            var http = new DefaultHttpContext();
            http.Request.Scheme = "https";
            http.Request.Host = new HostString("shop.example");
            http.Request.PathBase = "/shop";
            http.Request.Path = "/cart/7";
            http.Request.Method = "POST";

            string requestId = TraceFolder.BeginRequest();
            // The MVC hooks receive the HttpContext, and the host, path base, method and URL
            // expected on the root's props can only come from it.
            AspNetCoreWrapper.MvcCoreDiagnosticSourceExtensions_BeforeAction_Begin(Mvc, "BeforeAction", null, http, null);
            GenericWrapper.InstrumentMethodEnd(Mvc, "BeforeAction");
            GenericWrapper.InstrumentMethodBegin("Shop.Controllers.CartController", "Add");
            GenericWrapper.InstrumentMethodEnd("Shop.Controllers.CartController", "Add");
            // The status is set between the two hooks, as a controller action would set it, so 201
            // is in place by the time AfterAction sees the context.
            http.Response.StatusCode = 201;
            AspNetCoreWrapper.MvcCoreDiagnosticSourceExtensions_AfterAction_Begin(Mvc, "AfterAction", null, http, null);
            GenericWrapper.InstrumentMethodEnd(Mvc, "AfterAction");
            TraceFolder.EndRequest();

            var trace = TraceFolder.FindTrace(requestId);
            var props = trace["props"];
            Assert.Equal("shop.example", (string)props["HOST_NAME"]);
            Assert.Equal("/shop", (string)props["APPLICATION_PATH"]);
            Assert.Equal("POST", (string)props["METHOD"]);
            Assert.Equal("https://shop.example/shop/cart/7", (string)props["URL"]);
            Assert.Equal("201", (string)props["STATUS"]);
            Assert.Equal("Shop.Controllers.CartController.Add", (string)Assert.Single(trace["stacks"])["call"]);
        }

        [Fact]
        public void LoneHostingSpanWithoutApplicationPathIsNotWritten()
        {
            string requestId = TraceFolder.BeginRequest();
            // The first test also has no application path, but it is written because of its inner
            // frame. Here nothing is under the root, so the context already reports the trace as
            // one to ignore before EndRequest.
            Assert.True(CallContextManager.GetContext().ShouldIgnoreTrace());
            TraceFolder.EndRequest();

            Assert.Null(TraceFolder.FindTrace(requestId));
        }

        [Fact]
        public void ExceptionCaughtInAnInnerMethodIsInTheTrace()
        {
            string requestId = TraceFolder.BeginRequest();
            GenericWrapper.InstrumentMethodBegin("Shop.Services.Catalog", "Load");
            try
            {
                // The exception is caught inside the Load span and never reaches a wrapper, yet it
                // must still appear in the trace's exceptions.
                ThrowCatalogOffline();
            }
            catch (InvalidOperationException)
            {
            }
            GenericWrapper.InstrumentMethodEnd("Shop.Services.Catalog", "Load");
            TraceFolder.EndRequest();

            var exception = Assert.Single(TraceFolder.FindTrace(requestId)["exceptions"]);
            // Exception is the full type name and the message joined by ': '.
            Assert.Equal("System.InvalidOperationException: catalog offline", (string)exception["Exception"]);
            Assert.Contains(exception["Frames"], f => ((string)f["Method"]).Contains(nameof(ThrowCatalogOffline)));
        }

        [Fact]
        public void ConverterComponentsRenameCleanupAndLiftBeforeActionOntoTheRoot()
        {
            string requestId = TraceFolder.BeginRequest();
            // The _Info variant carries an extra string. For BeforeAction that string becomes the
            // root's INFO, and the BeforeAction span leaves no frame of its own.
            GenericWrapper.InstrumentMethodBegin_Info(Mvc, "BeforeAction", "Shop.Controllers.HomeController.Index");
            GenericWrapper.InstrumentMethodEnd(Mvc, "BeforeAction");
            // This call is renamed: its frame reads 'Request cleanup' instead of the class and
            // method name.
            GenericWrapper.InstrumentMethodBegin("System.Net.Http.HttpClient", "HandleFinishSendAsyncCleanup");
            GenericWrapper.InstrumentMethodEnd("System.Net.Http.HttpClient", "HandleFinishSendAsyncCleanup");
            TraceFolder.EndRequest();

            var trace = TraceFolder.FindTrace(requestId);
            Assert.Equal("Shop.Controllers.HomeController.Index", (string)trace["props"]["INFO"]);
            var frame = Assert.Single(trace["stacks"]);
            Assert.Equal("Request cleanup", (string)frame["call"]);
        }

        [Fact]
        public async Task UseMvcAddsTheMiddlewareThatTracesEachRequest()
        {
            // There is no BeginRequest here, because the hosting root comes from the middleware
            // that UseMvc adds.
            TraceFolder.Use();
            var app = new ApplicationBuilder(new ServiceCollection().BuildServiceProvider());
            // Builder_UseMvc loads Belnonia.Agent.Middleware and calls UseBelnoniaMiddleware(app).
            // It has to run before app.Run so the middleware sits ahead of the terminal handler.
            AspNetCoreWrapper.Builder_UseMvc("Microsoft.AspNetCore.Builder.MvcApplicationBuilderExtensions", "UseMvc", app);
            string requestId = null;
            app.Run(context =>
            {
                requestId = CallContextManager.GetRequestId();
                GenericWrapper.InstrumentMethodBegin("Shop.Controllers.HomeController", "Index");
                GenericWrapper.InstrumentMethodEnd("Shop.Controllers.HomeController", "Index");
                return Task.CompletedTask;
            });

            // The handler returns a completed task, so the middleware's End hook receives a
            // finished task and the trace exists as soon as the await returns. That is why
            // FindTrace is enough here.
            await app.Build()(new DefaultHttpContext());

            var trace = TraceFolder.FindTrace(requestId);
            Assert.Equal("Belnonia.Agent.Middleware.BelnoniaMiddleware.Invoke", (string)trace["call"]);
            Assert.Equal("Shop.Controllers.HomeController.Index", (string)Assert.Single(trace["stacks"])["call"]);
        }

        [Fact]
        public void RethrownExceptionReplacesItsLessPreciseRecordButAnotherMessageIsKept()
        {
            string requestId = TraceFolder.BeginRequest();
            GenericWrapper.InstrumentMethodBegin("Shop.Services.Catalog", "Load");
            try
            {
                // A bare throw raises the same InvalidOperationException a second time, and only
                // one record of it may remain.
                RethrowCatalogOffline();
            }
            catch (InvalidOperationException)
            {
            }
            try
            {
                // This exception has a different type and message, so it is kept as a separate
                // record, giving two entries in all.
                throw new TimeoutException("catalog slow");
            }
            catch (TimeoutException)
            {
            }
            GenericWrapper.InstrumentMethodEnd("Shop.Services.Catalog", "Load");
            TraceFolder.EndRequest();

            var exceptions = TraceFolder.FindTrace(requestId)["exceptions"];
            Assert.Equal(2, exceptions.Count());
            var offline = Assert.Single(exceptions, e => ((string)e["Exception"]).EndsWith("catalog offline"));
            // The record that remains must list RethrowCatalogOffline among its frames, which
            // shows it is the one taken at the rethrow.
            Assert.Contains(offline["Frames"], f => ((string)f["Method"]).Contains(nameof(RethrowCatalogOffline)));
        }

        private static void RethrowCatalogOffline()
        {
            try
            {
                ThrowCatalogOffline();
            }
            catch (InvalidOperationException)
            {
                throw;
            }
        }

        private static void ThrowCatalogOffline()
        {
            throw new InvalidOperationException("catalog offline");
        }
    }
}
