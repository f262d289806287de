/*
 * HttpClient hooks that time an asynchronous send and copy the response's status, method, URL and
 * X-BelnoniaID header onto a span. SendAsync_Begin opens the span. If the returned task has
 * already completed, SendAsync_End closes the span at once. Otherwise it looks up the still-open
 * span with the same call name and closes it in a continuation. SendAsync_End_TaskCompletion reads
 * the task's Result by reflection and passes it to CaptureEndOfResponse, which writes to the
 * parent span instead when the parent is an HttpClient or WebClient call. Reflection for the
 * header methods is cached in static fields on first use.
 */
using System;
using System.Reflection;
using FastMember;
using Belnonia.Agent.Reflection;
using Belnonia.Agent.Tracing;
using Belnonia.Agent.Tracing.Contexts;

namespace Belnonia.Agent.Wrappers.Microsoft.Http
{
    public class HttpClientWrapper : WrapperBase
    {
        /// <summary>
        /// Set before the type lookups run, so a lookup that fails is not retried on later calls.
        /// </summary>
        private static bool _IsReflectionCached;
        /// <summary>
        /// Bound to the Contains and GetValues methods of the first headers object seen; later
        /// responses reuse them.
        /// </summary>
        private static ObjectMethodExecutor _Headers_Contains;
        private static ObjectMethodExecutor _Headers_GetValues;

        public static void InitCache()
        {
            if (_IsReflectionCached)
                return;

            _IsReflectionCached = true;

            // With throwOnError false, Type.GetType returns null when the type can't be loaded,
            // and that accessor is simply skipped.
            Type req_type = Type.GetType("System.Net.Http.HttpRequestMessage,System.Net.Http", false);
            Type res_type = Type.GetType("System.Net.Http.HttpResponseMessage,System.Net.Http", false);
            if (req_type != null)
                TypeAccessor.Create(req_type);

            if (res_type != null)
                TypeAccessor.Create(res_type);
        }

        public static void SendAsync_Begin(string className, string methodName)
        {
            try
            {
                // Failures are swallowed, so the request goes ahead without a span.
                BelnoniaTracer.CreateSpan(className, methodName);
            }
            catch
            {
                // isolate failure
            }
        }


        public static void SendAsync_End(string className, string methodName, object arg)
        {
            try
            {
                // init cache
                if (!_IsReflectionCached)
                    InitCache();

                var task = arg as System.Threading.Tasks.Task;
                if (EnableDebugging)
                    Logging.AgentLog.Debug("HttpClientWrapper SendAsync_End - " + className + "." + methodName);

                if (task == null)
                    return;

                // Go ahead and set some general properties at this point and see what we need to continue based on the
                // response type, which we will see in the next continuation.
                if (task.Status == System.Threading.Tasks.TaskStatus.RanToCompletion)
                {
                    if (EnableDebugging)
                        Logging.AgentLog.Debug(string.Format("HttpClientWrapper SendAsync_End - method already completed - {0}.{1} - Status: {2} - TaskID: {3} - Thread: {4}", className, methodName, task.Status, task.Id, System.Threading.Thread.CurrentThread.ManagedThreadId));

                    // The task is passed along with the close, and the response is read afterwards
                    // from the span that CloseSpan returns.
                    var span = BelnoniaTracer.CloseSpan(className, methodName, async: true, task: task);

                    //Execute
                    SendAsync_End_TaskCompletion(className, methodName, task, span);
                }
                else
                {
                    if (EnableDebugging)
                        Logging.AgentLog.Debug(string.Format("HttpClientWrapper SendAsync_End - method returning - {0}.{1} - Status: {2} - TaskID: {3} - Thread: {4}", className, methodName, task.Status, task.Id, System.Threading.Thread.CurrentThread.ManagedThreadId));

                    //This must be attached to the parent and keep it open so it shows up in traces
                    var ctx = CallContextManager.GetContext();
                    // The newest open span with this exact call name is chosen, since several
                    // same-named spans can sit in the context. With no context, span is null; the
                    // continuation still closes by name but records no response details.
                    var span = ctx?.GetSpans().FindLast(x => !x.IsClosed && x.Call == className + "." + methodName);
                    // ContinueWith without a status filter runs whether the task succeeded,
                    // faulted or was canceled; response details are read only on success.
                    var continuation = task.ContinueWith((t) =>
                    {
                        SendAsync_End_TaskCompletion(className, methodName, task, span);
                        BelnoniaTracer.CloseSpan(className, methodName, async: true);
                    }, System.Threading.Tasks.TaskContinuationOptions.AttachedToParent);

                    // Task and continuation are added to the context when one exists.
                    ctx?.AddTask(task);
                    ctx?.AddTask(continuation);

                }
            }
            catch (Exception ex)
            {
                Logging.AgentLog.Error("HttpClientWrapper SendAsync_End failed due to an exception", ex);
            }
        }

        private static void SendAsync_End_TaskCompletion(string className, string methodName, System.Threading.Tasks.Task task, ISpan span)
        {

            if (EnableDebugging)
                Logging.AgentLog.Debug(string.Format("HttpClientWrapper SendAsync_End_TaskCompletion - {0}.{1} - Status: {2} - TaskID: {3} - Thread: {4}", className, methodName, task.Status, task.Id, System.Threading.Thread.CurrentThread.ManagedThreadId));

            object value = null;
            // Result is fetched by reflection because the task is only typed as Task here. It is
            // read only after RanToCompletion, so the read neither blocks nor rethrows.
            if (task.Status == System.Threading.Tasks.TaskStatus.RanToCompletion)
            {
                //Success
                //We are following the thread allowing it to continue so we don't block this user thread
                var prop = task.GetType().GetProperty("Result");
                if (prop != null)
                {
                    value = prop.GetValue(task);
                }
            }

            if (span != null)
            {
                // TaskId is recorded even when there is no response value.
                Props.TaskId.Set(span, task?.Id ?? 0);
                if (value != null)
                {
                    // When the span was opened inside an HttpClient or WebClient call such as
                    // GetAsync, the response details go to that outer span and this inner span is
                    // marked ignored. A span with any other parent, or none, keeps the details
                    // itself.
                    if (span.Parent != null)
                    {
                        //System.Net.Http.HttpClient.PostAsync(String, HttpContent)
                        //System.Net.Http.HttpClient.GetAsync(Uri)
                        if (span.Parent.Call.StartsWith("System.Net.Http.HttpClient.") || 
                            span.Parent.Call.StartsWith("System.Net.WebClient."))
                        {
                            span.SetIgnored();
                            CaptureEndOfResponse(span.Parent, value);
                        }
                        else
                        {
                            CaptureEndOfResponse(span, value);
                        }
                    }
                    else
                    {
                        CaptureEndOfResponse(span, value);
                    }
                }
            }
        }

        /// <summary>
        /// Capture end of response for HTTPClient calls.
        /// </summary>
        /// <param name="span"></param>
        /// <param name="obj">an object of type System.Net.Http.HttpResponseMessage</param>
        private static void CaptureEndOfResponse(ISpan span, object obj)
        {
            if (obj == null)
                return;

            try
            {
                var accessor = ObjectAccessor.Create(obj);

                // Each group of properties has its own try, so a failure reading one group still
                // lets the others be recorded.
                try
                {
                    // StatusCode comes back as a boxed enum, and the cast yields its number, for
                    // example 404 rather than NotFound.
                    int statusCode = (int)accessor["StatusCode"];
                    Props.Status.Set(span, statusCode.ToString());
                }
                catch (Exception ex)
                {
                    Logging.AgentLog.Error("Error getting property", ex);
                }

                try
                {
                    var reqMsgAccessor = ObjectAccessor.Create(accessor["RequestMessage"]);
                    object method = reqMsgAccessor["Method"];
                    object url = reqMsgAccessor["RequestUri"];

                    if (method != null)
                        Props.Method.Set(span, method.ToString());

                    if (url != null)
                        Props.Url.Set(span, url.ToString());
                }
                catch (Exception ex)
                {
                    Logging.AgentLog.Error("Error getting property", ex);
                }


                try
                {
                    var headers = accessor["Headers"];
                    // Built from the runtime type of this response's headers and reused for every
                    // later response.
                    if (_Headers_Contains == null)
                    {
                        Type type = headers.GetType();
                        _Headers_Contains = ObjectMethodExecutor.Create(type.GetMethod("Contains"), type.GetTypeInfo());
                    }

                    if ((bool)_Headers_Contains.Execute(headers, "X-BelnoniaID"))
                    {
                        if (_Headers_GetValues == null)
                        {
                            Type type = headers.GetType();
                            _Headers_GetValues = ObjectMethodExecutor.Create(type.GetMethod("GetValues"), type.GetTypeInfo());
                        }

                        var values = (string[])_Headers_GetValues.Execute(headers, "X-BelnoniaID");
                        if (values != null && values.Length > 0)
                        {
                            // Only the first value of the header is kept.
                            Props.X_Belnonia_ID.Set(span, values[0]);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logging.AgentLog.Error("Error getting property", ex);
                }

            }
            catch (Exception ex)
            {
                Logging.AgentLog.Error("Error processing HttpClient end of response", ex);
            }
        }
    }
}
