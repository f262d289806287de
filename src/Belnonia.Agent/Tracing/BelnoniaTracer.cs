/*
 * Entry point for per-call tracing. Start builds a trace context from this instance's settings and
 * collaborators. The static CreateSpan and CloseSpan then open and close spans in the current
 * context, CreateClosedChildSpan records zero-length child spans, and Finish completes the trace.
 * The static methods read AgentConfig.Settings rather than the constructor's settings, and they
 * find their context through CallContextManager.GetContext. They return null when tracing is
 * disabled or no context is found.
 */
using Belnonia.Agent.Configuration;
using Belnonia.Agent.Tracing.Converters;
using Belnonia.Agent.Writers;
using System;
using Belnonia.Agent.Tracing.Contexts;
using System.Diagnostics;
using Belnonia.Agent.Wrappers;
using Belnonia.Agent.Extensions;
using System.Threading.Tasks;
using Belnonia.Agent.Serialization;

namespace Belnonia.Agent.Tracing
{
    public class BelnoniaTracer
    {
        private readonly IBelnoniaAgentSettings _settings;
        private readonly ITraceConverter _traceConverter;
        private readonly ITraceWriter _traceWriter;
        private readonly IExceptionConverter _exceptionConverter;

        /// <summary>
        /// Only settings is required, and a null value throws. The converter, writer and exception
        /// converter may be null; they are passed unchanged to every context that Start creates.
        /// </summary>
        public BelnoniaTracer(
            IBelnoniaAgentSettings settings,
            ITraceConverter traceConverter = null,
            ITraceWriter traceWriter = null,
            IExceptionConverter exceptionConverter = null)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _traceConverter = traceConverter;
            _traceWriter = traceWriter;
            _exceptionConverter = exceptionConverter;
        }

        public ITraceContext Start()
        {
            // Returns null without creating a context when tracing is disabled, so callers must
            // check the result.
            if (_settings?.DisableTracing ?? false)
            {
                return null;
            }

            ISpanWriter spanWriter = null;
            // With debugging on, each context gets its own writer that serializes spans as JSON
            // under a fixed local directory. Otherwise the span writer stays null.
            if(_settings.EnableDebugging)
            {
                spanWriter = new FileSystemSpanWriter(new JsonDotNetSerializer(), @"C:\ProgramData\Belnonia\Agent\Spans");
            }

            // Forces the static constructor of FirstChanceExceptionListener to run before the
            // context exists. The runtime runs it at most once, so later calls to Start do not
            // repeat its work.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(FirstChanceExceptionListener).TypeHandle);

            return CallContextManager.CreateContext(_settings, _traceConverter, _traceWriter, _exceptionConverter, spanWriter);
        }

        /// <summary>
        /// Records a zero-length child of parentSpan without opening it in the context. With no
        /// current context it returns null. Otherwise parentSpan must be non-null, because its
        /// Children list is read and created if absent, and the child is also added to the
        /// context's own span list.
        /// </summary>
        public static ISpan CreateClosedChildSpan(ISpan parentSpan, string className, string methodName, bool async = false, bool ignored = false)
        {
            ISpan childSpan = null;

            ITraceContext traceContext = CallContextManager.GetContext();
            if(traceContext != null)
            {
                childSpan = new Span(className + "." + methodName);
                childSpan.SetStartTime(DateTimeOffset.UtcNow.ToUnixTimeMillisecondsWithDecimals());
                if(async)
                {
                    Props.TraceType.Set(childSpan, Enums.TraceType.ASYNC.ToString());
                }
                if(ignored)
                {
                    Props.Ignored.Set(childSpan, true);
                }

                childSpan.Parent = parentSpan;
                if(parentSpan.Children == null)
                {
                    parentSpan.Children = new System.Collections.Generic.List<ISpan>();
                }
                parentSpan.Children.Add(childSpan);
                traceContext.GetSpans().Add(childSpan);

                // The span closes at its own start time, so a child started at 1000.5 also ends at
                // 1000.5 and has zero duration. That same time is then passed to
                // TraceContext.TryAdjustSpanEndTime for the parent.
                childSpan.Close(childSpan.StartTime);
                TraceContext.TryAdjustSpanEndTime(parentSpan, childSpan.StartTime, 1);
            }

            return childSpan;
        }

        public static ISpan CreateSpan(string className, string methodName, bool async = false, bool ignored = false) 
        {
            return CreateSpan(className, methodName, null, async, ignored);
        }

        /// <summary>
        /// Opens a span named className.methodName, such as "Repo.Save", through context.OpenSpan;
        /// a null parentSpan leaves the choice of parent to OpenSpan. A null AgentConfig.Settings
        /// counts as disabled here, unlike in Start.
        /// </summary>
        public static ISpan CreateSpan(string className, string methodName, ISpan parentSpan, bool async = false, bool ignored = false)
        {
            if (AgentConfig.Settings?.DisableTracing ?? true)
            {
                return null;
            }

            var context = CallContextManager.GetContext();
            if (context != null)
            {
                if (AgentConfig.Settings.EnableDebugging)
                {
                    Logging.AgentLog.Debug("Tracer CreateSpan for " + className + "." + methodName);
                }

                // The start time is taken before OpenSpan and the wrappers run, so their work
                // falls inside the span.
                Span span = new Span(className + "." + methodName);
                span.SetStartTime(DateTimeOffset.UtcNow.ToUnixTimeMillisecondsWithDecimals());
                if (async)
                {
                    Props.TraceType.Set(span, Enums.TraceType.ASYNC.ToString());
                }
                if (ignored)
                {
                    Props.Ignored.Set(span, true);
                }

                context.OpenSpan(span, parentSpan);

                //run micro wrappers and wrappers
                MethodPropertySwitch.SetProperties(className, methodName, span);

                if (AgentConfig.Settings.EnableDebugging)
                {
                    if (span.props == null)
                    {
                        span.props = new System.Collections.Generic.Dictionary<string, string>();
                    }

                    // Environment.StackTrace is captured inside the agent, so it includes the
                    // agent's own frames above the instrumented caller.
                    span.props["DEBUG_STACKTRACE"] = Environment.StackTrace;
                }

                return span;
            }
            else if (AgentConfig.Settings.EnableDebugging)
            {
                Logging.AgentLog.Debug("Tracer OpenSpan, no context found");
            }

            return null;
        }

        /// <summary>
        /// Builds the name the same way CreateSpan does, so both sides produce "Repo.Save", which
        /// context.CloseSpan uses to find the span.
        /// </summary>
        public static ISpan CloseSpan(string className, string methodName, bool async = false, bool ignored = false, Task task = null)
        {
            return CloseSpan(className + "." + methodName, async, ignored, task);
        }

        public static ISpan CloseSpan(string combinedMethodName, bool async = false, bool ignored = false, Task task = null)
        {
            // The end time is read before the disabled check and the context lookup, so their cost
            // is not counted in the span.
            decimal traceCompleteTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMillisecondsWithDecimals();

            if (AgentConfig.Settings?.DisableTracing ?? true)
            {
                return null;
            }

            var context = CallContextManager.GetContext();
            if (context != null)
            {
                if (task != null)
                {
                    context.AddTask(task);
                }

                var span = context.CloseSpan(combinedMethodName, traceCompleteTimestamp);

                // The flags are applied after closing. If context.CloseSpan returns null, each Set
                // call returns early on the null container and null is returned.
                if (async)
                {
                    Props.TraceType.Set(span, Enums.TraceType.ASYNC.ToString());
                }
                if (ignored)
                {
                    Props.Ignored.Set(span, true);
                }

                return span;
            }
            else if (AgentConfig.Settings.EnableDebugging)
            {
                Logging.AgentLog.Debug("Tracer CloseSpan, no context found for method " + combinedMethodName);
            }

            return null;
        }

        /// <summary>
        /// Returns the finished context, or null in three cases: tracing is disabled, there is no
        /// context, or the context says the trace should be ignored. In the ignored case
        /// context.Finish is never called.
        /// </summary>
        public static ITraceContext Finish()
        {
            if (AgentConfig.Settings?.DisableTracing ?? true)
            {
                return null;
            }

            ITraceContext context = CallContextManager.GetContext();
            if (context != null)
            {
                if (context.ShouldIgnoreTrace())
                {
                    if (AgentConfig.Settings.EnableDebugging)
                    {
                        Logging.AgentLog.Debug("Trace has been ignored and not finished");
                    }

                    return null;
                }
                else
                {
                    if (AgentConfig.Settings.EnableDebugging)
                    {
                        Logging.AgentLog.Debug("Tracer Finish");
                    }

                    context.Finish();
                    return context;
                }
            }
            else if (AgentConfig.Settings.EnableDebugging)
            {
                Logging.AgentLog.Debug("Tracer Finish, no context found");
            }

            return null;
        }
    }
}
