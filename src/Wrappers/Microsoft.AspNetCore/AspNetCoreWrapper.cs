/*
 * Instruments ASP.NET Core request handling. When ProcessRequestAsync begins, a new request id and
 * tracer are set up and a WEBAPP span opened. When it returns, the span is closed and the trace
 * finished, either at once or in a continuation after the returned task completes. In between, the
 * MVC before-action and after-action hooks copy URL, method and status onto the trace context.
 */
using Belnonia.Agent.Configuration;
using Belnonia.Agent.Logging;
using Belnonia.Agent.Tracing;
using Belnonia.Agent.Tracing.Contexts;
using static Belnonia.Agent.Tracing.Props;
using Belnonia.Agent.Wrappers;
using System;
using FastMember;
using System.Threading.Tasks;

namespace Belnonia.Agent.Wrappers.Microsoft.AspNetCore
{
    public class AspNetCoreWrapper : WrapperBase
    {
        #region LEGACY METHODS

        /// <summary>
        /// Creates UseBelnoniaMiddleware extension on Microsoft.AspNetCore.Builder.IApplicationBuilder
        /// </summary>
        /// <param name="className"></param>
        /// <param name="methodName"></param>
        /// <param name="app"></param>
        public static void Builder_UseMvc(string className, string methodName, object app)
        {
            if (EnableDebugging)
            {
                AgentLog.Debug("AspNetCoreWrapper Builder_UseMvc - " + className + "." + methodName);
            }

            try
            {
                // Loaded by name at run time; if the assembly is absent Assembly.Load throws and
                // the catch logs it, while a missing type or method makes the null-conditional
                // chain skip the call.
                var assembly = System.Reflection.Assembly.Load("Belnonia.Agent.Middleware");
                var middleware = assembly?.GetType("Belnonia.Agent.Middleware.BelnoniaMiddlewareExtensions");
                var method = middleware?.GetMethod("UseBelnoniaMiddleware");
                // The extension method is static, so it is invoked with a null target and the
                // application builder as its only argument.
                method?.Invoke(null, new[] { app });
            }
            catch (Exception exc)
            {
                AgentLog.Error("AspNetCoreWrapper Builder_UseMvc failed due to an exception", exc);
            }
        }

        #endregion LEGACY METHODS

        /// <summary>
        /// Starts creates a new trace context and span
        /// </summary>
        /// <param name="className"></param>
        /// <param name="methodName"></param>
        public static void HostingApplication_ProcessRequestAsync_Begin(string className, string methodName)
        {
            if (EnableDebugging)
            {
                AgentLog.Debug("AspNetCoreWrapper HostingApplication_ProcessRequestAsync_Begin - " + className + "." + methodName);
            }

            try
            {
                // A fresh GUID request id is put into the call context before the tracer starts,
                // giving each request its own id.
                CallContextManager.SetRequestId(Guid.NewGuid().ToString());
                var tracer = new BelnoniaTracer(AgentConfig.Settings, null);

                tracer.Start();

                var span = BelnoniaTracer.CreateSpan(className, methodName);
                TraceType.Set(span, Enums.TraceType.WEBAPP.ToString());
            }
            catch (Exception exc)
            {
                AgentLog.Error("AspNetCoreWrapper BeginSpan failed due to an exception", exc);
            }
        }

        public static void HostingApplication_ProcessRequestAsync_End(string className, string methodName, object obj)
        {
            if (EnableDebugging)
            {
                AgentLog.Debug("AspNetCoreWrapper HostingApplication_ProcessRequestAsync_End - " + className + "." + methodName);
            }

            try
            {
                // obj is the value returned by ProcessRequestAsync; when it is not a Task, only
                // the span is closed and Finish is not called here.
                var task = obj as Task;

                if (task == null)
                {
                    BelnoniaTracer.CloseSpan(className, methodName);
                    return;
                }

                // Only a task that ran to completion finishes the trace immediately; running,
                // faulted and canceled tasks all take the continuation path below.
                if (task.Status == TaskStatus.RanToCompletion)
                {
                    // method has already completed (happens a majority of times)
                    if (EnableDebugging)
                    {
                        AgentLog.Debug(string.Format("AspNetCoreWrapper ProcessRequestAsync - method already completed - {0}.{1} - Status: {2} - TaskID: {3} - Thread: {4}", className, methodName, task.Status, task.Id, System.Threading.Thread.CurrentThread.ManagedThreadId));
                    }

                    BelnoniaTracer.CloseSpan(className, methodName);
                    BelnoniaTracer.Finish();
                }
                else
                {
                    // method still in progress - create a new task for closing the span
                    if (EnableDebugging)
                    {
                        AgentLog.Debug(string.Format("AspNetCoreWrapper ProcessRequestAsync - method returning - {0}.{1} - Status: {2} - TaskID: {3} - Thread: {4}", className, methodName, task.Status, task.Id, System.Threading.Thread.CurrentThread.ManagedThreadId));
                    }

                    // A ContinueWith with only these options runs whatever the task's outcome, so
                    // the span is closed and the trace finished even if the request faults or is
                    // canceled.
                    var completeTask = task.ContinueWith(t => ProcessRequestAsyncCompleteTask(className, methodName), TaskContinuationOptions.AttachedToParent);

                    // Both the request task and its continuation are registered with the trace
                    // context when one exists; without one they are not tracked, but the
                    // continuation still runs.
                    var traceContext = CallContextManager.GetContext();
                    if (traceContext != null)
                    {
                        traceContext.AddTask(task);
                        traceContext.AddTask(completeTask);
                    }
                }
            }
            catch (Exception exc)
            {
                AgentLog.Error("AspNetCoreWrapper EndSpan failed due to an exception", exc);
            }
        }

        /// <summary>
        /// Runs as the continuation, possibly on another thread than the one that began the
        /// request; exceptions are caught and logged, so the continuation task itself does not
        /// fault.
        /// </summary>
        private static void ProcessRequestAsyncCompleteTask(string className, string methodName)
        {
            if (EnableDebugging)
            {
                AgentLog.Debug(string.Format("AspNetCoreWrapper ProcessRequestAsyncCompleteTask - {0}.{1} - Thread: {2}", className, methodName, System.Threading.Thread.CurrentThread.ManagedThreadId));
            }

            try
            {
                BelnoniaTracer.CloseSpan(className, methodName);
                BelnoniaTracer.Finish();
            }
            catch (Exception exc)
            {
                AgentLog.Error("AspNetCoreWrapper Finish request failed due to an exception", exc);
            }
        }

        public static void MvcCoreDiagnosticSourceExtensions_BeforeAction_Begin(string className, string methodName, object arg1, object arg2, object arg3)
        {
            if (EnableDebugging)
            {
                AgentLog.Debug("AspNetCoreWrapper MvcCoreDiagnosticSourceExtensions_BeforeAction_Begin - " + className + "." + methodName);
            }

            // Without arg2 there is nothing to read, so no span is opened at all.
            if (arg2 == null)
            {
                return;
            }

            var span = GenericSpanAdapter.BeginSpan(className, methodName);

            try
            {
                // arg2 must expose a Request whose Host, Scheme, PathBase, Path and Method are
                // read via reflection; a null among them makes ToString throw, and the catch logs
                // it, leaving the span with whatever was already set.
                var accessor = ObjectAccessor.Create(arg2);
                object request = accessor["Request"];
                var requestAccessor = ObjectAccessor.Create(request);

                var hostName = requestAccessor["Host"].ToString();
                HostName.Set(span, hostName);

                var scheme = requestAccessor["Scheme"].ToString();
                var appPath = requestAccessor["PathBase"].ToString();
                var path = requestAccessor["Path"].ToString();
                var method = requestAccessor["Method"].ToString();

                ApplicationPath.Set(span, appPath);
                Method.Set(span, method);
                // The URL is scheme, "://", host, PathBase and Path joined in that order; PathBase
                // /api and Path /orders give a URL ending in /api/orders after the host.
                Url.Set(span, scheme + "://" + hostName + appPath + path);

                var context = CallContextManager.GetContext();
                if (context != null)
                {
                    // The span's properties are copied onto the trace context, replacing
                    // same-named ones already there, and the span is then marked ignored, so these
                    // request details travel on the context.
                    context.InjectProperties(span, true);
                    span.SetIgnored();
                }
            }
            catch (Exception exc)
            {
                AgentLog.Error("Error getting property", exc);
            }
        }

        public static void MvcCoreDiagnosticSourceExtensions_AfterAction_Begin(string className, string methodName, object arg1, object arg2, object arg3)
        {
            if (EnableDebugging)
            {
                AgentLog.Debug("AspNetCoreWrapper MvcCoreDiagnosticSourceExtensions_AfterAction_Begin - " + className + "." + methodName);
            }

            if (arg2 == null)
            {
                return;
            }

            var span = GenericSpanAdapter.BeginSpan(className, methodName);

            try
            {
                var accessor = ObjectAccessor.Create(arg2);
                object response = accessor["Response"];
                var responseAccessor = ObjectAccessor.Create(response);
                // StatusCode is unboxed straight to int, so a value of any other type throws and
                // is only logged; a 404 is stored as the string "404".
                var statusCode = (int)responseAccessor["StatusCode"];
                
                Status.Set(span, statusCode.ToString());

                var context = CallContextManager.GetContext();
                if (context != null)
                {
                    // With overwrite true, this status replaces any status already on the trace
                    // context.
                    context.InjectProperties(span, true);
                    span.SetIgnored();
                }
            }
            catch (Exception exc)
            {
                AgentLog.Error("Error getting property", exc);
            }
        }
    }
}
