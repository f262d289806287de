/*
 * Hooks for the agent's own library that turn intercepted calls into spans through BelnoniaTracer.
 * Most methods create a span, set one property from a string argument or a reflected field, and
 * close it by class and method name in the same call. Exec_Begin only opens a span and records the
 * tracer's transaction id. ExecAsync_End defers closing until the returned task is done, then
 * closes by name through ExecAsync_End_CompleteTask. Exceptions inside the try blocks are logged
 * at debug level rather than thrown.
 */
using System;
using Belnonia.Agent.Configuration;
using Belnonia.Agent.Tracing;
using Belnonia.Agent.Tracing.Contexts;
using Belnonia.Agent.Logging;

namespace Belnonia.Agent.Wrappers.Belnonia
{
    public class BelnoniaLibWrapper : WrapperBase
    {
        /// <summary>
        /// Reads the "id" property of the log message by reflection. If it is non-blank, the span
        /// gets three props marking it as an error, carrying that message id and coming from the
        /// agent. With a blank or missing id the span is still created and closed, just without
        /// these props.
        /// </summary>
        public static void SetLogMsgId(string className, string methodName, object logMsg)
        {
            if (EnableDebugging)
                AgentLog.Debug("BelnoniaLibWrapper SetLogMsgID - " + className + "." + methodName);

            try
            {
                string msgID = ReflectionHelper.GetPropertyValueAsString(logMsg, "id");
                var span = BelnoniaTracer.CreateSpan(className, methodName);

                if (!string.IsNullOrWhiteSpace(msgID))
                {
                    // props can start out null, so the dictionary is created on first use.
                    if (span.props == null)
                    {
                        span.props = new System.Collections.Generic.Dictionary<string, string>();
                    }
                    // Dictionary.Add throws if one of these keys is already on this span; that
                    // lands in the catch below, and CloseSpan is then not reached.
                    span.props.Add("isError", "1");
                    span.props.Add("logMsgID", msgID);
                    span.props.Add("fromAgent", "1");
                }

                BelnoniaTracer.CloseSpan(className, methodName);
            }
            catch (Exception ex)
            {
                AgentLog.Debug("BelnoniaLibWrapper SetLogMsgID failed due to an exception", ex);
            }
        }

        /// <summary>
        /// Opens a span and stores the private _transactionId field of profileTracer as Info.
        /// Unlike most methods here, it leaves the span open. ExecAsync_End_CompleteTask is the
        /// method in this class that later closes a span by name with async: true and sets the same
        /// field.
        /// </summary>
        public static void Exec_Begin(string className, string methodName, object profileTracer)
        {
            if (EnableDebugging)
                AgentLog.Debug("BelnoniaLibWrapper Exec_Begin - " + className + "." + methodName);

            try
            {
                string transactionId = ReflectionHelper.GetFieldValueAsString(profileTracer, "_transactionId");
                var span = BelnoniaTracer.CreateSpan(className, methodName);
                Props.Info.Set(span, transactionId);
            }
            catch (Exception ex)
            {
                AgentLog.Debug("BelnoniaLibWrapper Exec_End failed due to an exception", ex);
            }
        }

        /// <summary>
        /// A non-Task argument does nothing. A task that has already RanToCompletion is closed
        /// synchronously. Any other status, including faulted or canceled, gets a continuation;
        /// ContinueWith without a status filter runs on every outcome, so the span is closed either
        /// way.
        /// </summary>
        public static void ExecAsync_End(string className, string methodName, object taskObj, object profileTracer)
        {
            if (EnableDebugging)
                AgentLog.Debug("BelnoniaLibWrapper ExecAsync_End - " + className + "." + methodName);

            var task = taskObj as System.Threading.Tasks.Task;
            if (task != null)
            {
                if (task.Status == System.Threading.Tasks.TaskStatus.RanToCompletion)
                {
                    ExecAsync_End_CompleteTask(className, methodName, profileTracer);
                }
                else
                {
                    var continuation = task.ContinueWith(
                        (t) => 
                        {
                            ExecAsync_End_CompleteTask(className, methodName, profileTracer);
                        }, 
                        System.Threading.Tasks.TaskContinuationOptions.AttachedToParent
                    );

                    // Both the task and its continuation are added to the current call context
                    // when one exists; with no context they are not registered anywhere.
                    var ctx = CallContextManager.GetContext();
                    ctx?.AddTask(task);
                    ctx?.AddTask(continuation);
                }
            }
        }

        public static void ExecAsync_End_CompleteTask(string className, string methodName, object profileTracer)
        {
            if (EnableDebugging)
                AgentLog.Debug("BelnoniaLibWrapper Exec_End - " + className + "." + methodName);

            try
            {
                string transactionId = ReflectionHelper.GetFieldValueAsString(profileTracer, "_transactionId");
                // CloseSpan returns the span it closed, and Info is set on it afterwards, with the
                // transaction id read again from profileTracer at completion time.
                var span = BelnoniaTracer.CloseSpan(className, methodName, async: true);
                Props.Info.Set(span, transactionId);
            }
            catch (Exception ex)
            {
                AgentLog.Debug("BelnoniaLibWrapper Exec_End failed due to an exception", ex);
            }
        }


        /// <summary>
        /// Records a span that is created, given arg1 as Info and closed by the same class and
        /// method name in one call, so it covers only this hook and not the traced operation.
        /// </summary>
        public static void ExecInternal2(string className, string methodName, string arg1)
        {
            if (EnableDebugging)
                AgentLog.Debug("BelnoniaLibWrapper ExecInternal2 - " + className + "." + methodName);

            try
            {
                var span = BelnoniaTracer.CreateSpan(className, methodName);
                Props.Info.Set(span, arg1);
                BelnoniaTracer.CloseSpan(className, methodName);
            }
            catch (Exception ex)
            {
                AgentLog.Debug("BelnoniaLibWrapper ExecInternal2 failed due to an exception", ex);
            }
        }

        /// <summary>
        /// Same create, set Info, close pattern as ExecInternal2.
        /// </summary>
        public static void ExecInternalOperation(string className, string methodName, string arg1)
        {
            if (EnableDebugging)
                AgentLog.Debug("BelnoniaLibWrapper ExecInternalOperation - " + className + "." + methodName);

            try
            {
                var span = BelnoniaTracer.CreateSpan(className, methodName);
                Props.Info.Set(span, arg1);
                BelnoniaTracer.CloseSpan(className, methodName);
            }
            catch (Exception ex)
            {
                AgentLog.Debug("BelnoniaLibWrapper ExecInternalOperation failed due to an exception", ex);
            }
        }

        /// <summary>
        /// Same create, set Info, close pattern as ExecInternal2.
        /// </summary>
        public static void ExecInternalComplete2(string className, string methodName, string arg1)
        {
            if (EnableDebugging)
                AgentLog.Debug("BelnoniaLibWrapper ExecInternalComplete2 - " + className + "." + methodName);

            try
            {
                var span = BelnoniaTracer.CreateSpan(className, methodName);
                Props.Info.Set(span, arg1);
                BelnoniaTracer.CloseSpan(className, methodName);
            }
            catch (Exception ex)
            {
                AgentLog.Debug("BelnoniaLibWrapper ExecInternalComplete2 failed due to an exception", ex);
            }
        }

        /// <summary>
        /// Same create, set Info, close pattern as ExecInternal2.
        /// </summary>
        public static void ExecInternalTaskStarted2(string className, string methodName, string arg1)
        {
            if (EnableDebugging)
                AgentLog.Debug("BelnoniaLibWrapper ExecInternalTaskStarted2 - " + className + "." + methodName);

            try
            {
                var span = BelnoniaTracer.CreateSpan(className, methodName);
                Props.Info.Set(span, arg1);
                BelnoniaTracer.CloseSpan(className, methodName);
            }
            catch (Exception ex)
            {
                AgentLog.Debug("BelnoniaLibWrapper ExecInternalTaskStarted2 failed due to an exception", ex);
            }
        }

        /// <summary>
        /// Same pattern, except the value goes into the ReportingUrl property instead of Info.
        /// </summary>
        public static void SetReportingUrl(string className, string methodName, string reportingUrl)
        {
            if (EnableDebugging)
                AgentLog.Debug("BelnoniaLibWrapper SetReportingUrl - " + className + "." + methodName);

            try
            {
                var span = BelnoniaTracer.CreateSpan(className, methodName);
                Props.ReportingUrl.Set(span, reportingUrl);
                BelnoniaTracer.CloseSpan(className, methodName);
            }
            catch (Exception ex)
            {
                AgentLog.Debug("BelnoniaLibWrapper SetReportingUrl failed due to an exception", ex);
            }
        }

        /// <summary>
        /// Same pattern, with the raw string as Info.
        /// </summary>
        public static void TraceString(string className, string methodName, string stringData)
        {
            if (EnableDebugging)
                AgentLog.Debug("BelnoniaLibWrapper TraceString - " + className + "." + methodName);

            try
            {
                var span = BelnoniaTracer.CreateSpan(className, methodName);
                Props.Info.Set(span, stringData);
                BelnoniaTracer.CloseSpan(className, methodName);
            }
            catch (Exception ex)
            {
                AgentLog.Debug("BelnoniaLibWrapper TraceString failed due to an exception", ex);
            }
        }

        public static void TraceMongoCommand(string className, string methodName, string stringData)
        {
            if (EnableDebugging)
                AgentLog.Debug("BelnoniaLibWrapper TraceMongoCommand - " + className + "." + methodName);

            try
            {
                var span = BelnoniaTracer.CreateSpan(className, methodName);
                // The Mongo command is stored in the SqlProvider and SqlCommand props, with the
                // provider fixed to "MongoDB", so it is recorded through the same properties as
                // SQL commands.
                Props.SqlProvider.Set(span, "MongoDB");
                Props.SqlCommand.Set(span, stringData);
                BelnoniaTracer.CloseSpan(className, methodName);
            }
            catch (Exception ex)
            {
                AgentLog.Debug("BelnoniaLibWrapper TraceMongoCommand failed due to an exception", ex);
            }
        }
    }
}
