/*
 * Provides static entry points that instrumented methods call at their start and end to open and
 * close tracer spans. Begin variants open a span through GenericSpanAdapter and may attach an info
 * string or a task id; end variants close the span by class and method name. For asynchronous
 * methods the end hook inspects the returned Task: a task that has finished closes the span at
 * once, and an unfinished one gets a continuation that closes it later. Both the task and its
 * continuation are registered with the current trace context.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Belnonia.Agent.Configuration;
using Belnonia.Agent.Logging;
using Belnonia.Agent.Tracing;
using Belnonia.Agent.Tracing.Contexts;


namespace Belnonia.Agent.Wrappers
{
    public class GenericWrapper : WrapperBase
    {
        /// <summary>
        /// Called when an async state machine finishes. MethodPropertySwitch maps the state-machine
        /// class and method to the primary method whose span is closed; if no mapping exists,
        /// nothing is closed, and a warning is logged only when debugging.
        /// </summary>
        public static void StateMachineEnd(string className, string methodName)
        {
            try
            {

                string primaryMethod = MethodPropertySwitch.GetPrimaryMethod(className, methodName);

                if (!string.IsNullOrEmpty(primaryMethod))
                {
                    if (WrapperBase.EnableDebugging)
                    {
                        AgentLog.Debug("HttpClientWrapper StateMachineEnd - " + className + "." + methodName + " for primary " + primaryMethod);
                    }

                    BelnoniaTracer.CloseSpan(primaryMethod);
                }
                else
                {
                    if (WrapperBase.EnableDebugging)
                    {
                        AgentLog.Warn("HttpClientWrapper StateMachineEnd - " + className + "." + methodName + " unable to find primary??");
                    }
                }
            }
            catch (Exception e)
            {
                AgentLog.Error("HttpClientWrapper GetStringAsyncCore_End failed due to an exception", e);
            }
        }



        /// <summary>
        /// Opens a span and discards it; the matching InstrumentMethodEnd closes it by the same
        /// class and method names.
        /// </summary>
        public static void InstrumentMethodBegin(string className, string methodName)
        {
            if (WrapperBase.EnableDebugging)
            {
                AgentLog.Debug("GenericWrapper InstrumentMethodBegin - " + className + "." + methodName);
            }

          GenericSpanAdapter.BeginSpan(className, methodName);
        }

        /// <summary>
        /// Attaches the string argument as the span's Info property when the argument is not null.
        /// </summary>
        public static void InstrumentMethodBegin_Info(string className, string methodName, string arg)
        {
            if (WrapperBase.EnableDebugging)
            {
                AgentLog.Debug("GenericWrapper InstrumentMethodBegin_Info - " + className + "." + methodName);

            }

            ISpan span = GenericSpanAdapter.BeginSpan(className, methodName);

            if (arg != null)
            {
                Props.Info.Set(span, arg);
            }
        }

        /// <summary>
        /// In this object overload the Info value is the argument's ToString result, so the text
        /// depends on the argument's own type.
        /// </summary>
        public static void InstrumentMethodBegin_Info(string className, string methodName, object arg)
        {
            if (WrapperBase.EnableDebugging)
            {
                AgentLog.Debug("GenericWrapper InstrumentMethodBegin_Info - " + className + "." + methodName);
            }

            ISpan span = GenericSpanAdapter.BeginSpan(className, methodName);

            if (arg != null)
            {
                Props.Info.Set(span, arg.ToString());
            }
        }

        /// <summary>
        /// Stores the caller-supplied task id on the span, and skips this step when BeginSpan
        /// returned null.
        /// </summary>
        public static void InstrumentMethodBegin_TaskCausality(string className, string methodName, int taskID)
        {
            if (WrapperBase.EnableDebugging)
            {
                AgentLog.Debug($"GenericWrapper InstrumentMethodBegin_TaskCausality - {className}.{methodName} - TaskID: {taskID}");
            }

            ISpan span = GenericSpanAdapter.BeginSpan(className, methodName);

            if (span != null)
            {
                Props.TaskId.Set(span, taskID);
            }
        }
        

        public static void InstrumentMethodEnd(string className, string methodName)
        {
            if (WrapperBase.EnableDebugging)
            {
                AgentLog.Debug("GenericWrapper InstrumentMethodEnd - " + className + "." + methodName);
            }

            GenericSpanAdapter.EndSpan(className, methodName);
        }

        /// <summary>
        /// The returned value is not recorded; both typed overloads only close the span.
        /// </summary>
        public static void InstrumentMethodEndObject(string className, string methodName, object arg)
        {
            InstrumentMethodEnd(className, methodName);
        }

        public static void InstrumentMethodEndInt(string className, string methodName, int arg)
        {
            InstrumentMethodEnd(className, methodName);
        }

        /// <summary>
        /// Chooses how to close an async method's span from the state of its task. Example: a task
        /// that has already RanToCompletion closes the span immediately. A task that is still
        /// running, faulted or canceled gets a continuation, because ContinueWith without a
        /// condition option runs in whatever state the task ends.
        /// </summary>
        private static void InstrumentMethodEndAsyncInternal(string className, string methodName, Task task)
        {
            if (WrapperBase.EnableDebugging)
            {
                AgentLog.Debug("GenericWrapper InstrumentMethodEndAsyncInternal - " + className + "." + methodName);
            }

            // With no task to watch, the span is closed right away through EndSpan; the TaskId of
            // 0 on the returned span is set only when debugging.
            if (task == null)
            {
                if (WrapperBase.EnableDebugging)
                {
                    AgentLog.Warn("Missing Task object argument for end of method - " + className + "." + methodName);
                }
                
                ISpan span = GenericSpanAdapter.EndSpan(className, methodName);

                if (WrapperBase.EnableDebugging)
                {
                    Props.TaskId.Set(span, 0);
                }

                return;
            }
            
            if (task.Status == TaskStatus.RanToCompletion)
            {
                if (WrapperBase.EnableDebugging)
                {
                    AgentLog.Debug($"GenericWrapper InstrumentMethodEndAsyncInternal - method already completed - {className}.{methodName} - Status: {task.Status} - TaskID: {task.Id} - Thread: {Thread.CurrentThread.ManagedThreadId}");
                }

                // we can immediately close the method as the task has finished
                BelnoniaTracer.CloseSpan(className, methodName);

                return;
            }

            if (WrapperBase.EnableDebugging)
            {
                AgentLog.Debug($"GenericWrapper InstrumentMethodEndAsyncInternal - method returning - {className}.{methodName} - Status: {task.Status} - TaskID: {task.Id} - Thread: {Thread.CurrentThread.ManagedThreadId}");
            }

            // The continuation calls InstrumentMethodEndAsyncCompletion on whichever thread
            // finishes the task and passes true as CloseSpan's third argument, unlike the
            // immediate close above.
            Task continuationTask = task.ContinueWith((t) => InstrumentMethodEndAsyncCompletion(className, methodName), TaskContinuationOptions.AttachedToParent);

            // Both the original task and its continuation are added to the current trace context;
            // when no context exists, neither is registered.
            ITraceContext ctx = CallContextManager.GetContext();
            ctx?.AddTask(task);
            ctx?.AddTask(continuationTask);
        }


        private static void InstrumentMethodEndAsyncCompletion(string className, string methodName)
        {
            if (WrapperBase.EnableDebugging)
            {
                AgentLog.Debug($"GenericWrapper InstrumentMethodEndAsyncCompletion - {className}.{methodName} - Thread: {Thread.CurrentThread.ManagedThreadId}");
            }

            BelnoniaTracer.CloseSpan(className, methodName, true);
        }

        /// <summary>
        /// Accepts either a Task or a TaskCompletionSource, recognised by its type name, whose Task
        /// property is read by reflection. Any other argument becomes null and is handled as a
        /// missing task.
        /// </summary>
        public static void InstrumentMethodEndAsyncTask(string className, string methodName, object arg)
        {
            try
            {

                if (arg != null && arg.GetType().ToString().Contains("System.Threading.Tasks.TaskCompletionSource"))
                {
                    object taskObj = ReflectionHelper.GetPropertyValueAsObject(arg, "Task");

                    InstrumentMethodEndAsyncInternal(className, methodName, taskObj as Task);

                }
                else
                {
                    InstrumentMethodEndAsyncInternal(className, methodName, arg as Task);
                }

            }
            catch (Exception e)
            {
                AgentLog.Error("GenericWrapper InstrumentMethodEndAsyncTask failed due to an exception", e);
            }
        }

        /// <summary>
        /// Uses the builder's Task, so a method built with AsyncTaskMethodBuilder gets the same
        /// treatment by task state as any other task.
        /// </summary>
        public static void InstrumentMethodEndAsyncMethodBuilder(string className, string methodName, AsyncTaskMethodBuilder arg)
        {
            try
            {
                InstrumentMethodEndAsyncInternal(className, methodName, arg.Task);
            }
            catch (Exception e)
            {
                AgentLog.Error("GenericWrapper InstrumentMethodEndAsyncMethodBuilder failed due to an exception", e);
            }
        }

        /// <summary>
        /// A cancellation token supplies no task, so the span is closed immediately, as with a
        /// missing task.
        /// </summary>
        public static void InstrumentMethodEndAsyncMethodBuilder(string className, string methodName, CancellationToken arg)
        {
            try
            {
                InstrumentMethodEndAsyncInternal(className, methodName, null);
            }
            catch (Exception e)
            {
                AgentLog.Error("GenericWrapper InstrumentMethodEndAsyncMethodBuilder failed due to an exception", e);
            }
        }

        /// <summary>
        /// This object overload also closes the span immediately without looking at the argument.
        /// </summary>
        public static void InstrumentMethodEndAsyncMethodBuilder(string className, string methodName, object arg)
        {
            try
            {
                InstrumentMethodEndAsyncInternal(className, methodName, null);
            }
            catch (Exception e)
            {
                AgentLog.Error("GenericWrapper InstrumentMethodEndAsyncMethodBuilder failed due to an exception", e);
            }
        }
    }
}
