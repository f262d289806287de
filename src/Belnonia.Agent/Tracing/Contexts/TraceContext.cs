/*
 * Collects the spans of one traced request and links them into a parent/child tree as they open
 * and close. It attaches exceptions to the innermost span and, on Finish, converts the tree to a
 * trace and writes it out. OpenSpan and CloseSpan share _spans, _lastOpenedSpan and OpenSpanCount
 * under _spanLock, and _lastOpenedSpan serves both as the default parent for a new span and as the
 * first candidate when closing. Finish waits on registered tasks while spans remain open, fills in
 * a missing request id, converts the context, stamps process and platform properties on the result
 * and hands it to the trace writer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Belnonia.Agent.Configuration;
using Belnonia.Agent.Constants;
using Belnonia.Agent.Enums;
using Belnonia.Agent.Logging;
using Belnonia.Agent.Resolvers;
using Belnonia.Agent.Serialization;
using Belnonia.Agent.Threading;
using Belnonia.Agent.Tracing.Converters;
using Belnonia.Agent.Writers;
using Newtonsoft.Json;

namespace Belnonia.Agent.Tracing.Contexts
{
    internal class TraceContext : AbstractPropertyContainer, ITraceContext
    {
        /// <summary>
        /// Innermost open span. It is the default parent in OpenSpan, the first match tried in
        /// CloseSpan and the target of AddException.
        /// </summary>
        private ISpan _lastOpenedSpan;
        /// <summary>
        /// Ensures the frame-limit warning is logged at most once for each context.
        /// </summary>
        private volatile bool _haveWarnedMaxTraceCount;
        private readonly List<ISpan> _spans;
        private readonly TraceSourceType _sourceType = TraceSourceType.DOTNETCORE;
        private readonly PlatformType _platformType;
        /// <summary>
        /// Static, so the process id is resolved once and shared by all contexts; zero means it has
        /// not been resolved yet.
        /// </summary>
        private static int _processId;

        private readonly IBelnoniaAgentSettings _settings;
        private readonly ITraceConverter _traceConverter;
        private readonly ITraceWriter _traceWriter;
        private readonly IExceptionConverter _exceptionConverter;
        private readonly ISpanWriter _spanWriter;
        private readonly object _spanLock = new object();
        /// <summary>
        /// Tasks that Finish may wait on. The list is created on first AddTask and dropped at the
        /// end of Finish.
        /// </summary>
        private List<Task> _tasks;
        private volatile bool _disposing;

        public string RequestId { get; set; }
        public string TraceId { get; set; }
        public ITrace FinalTrace { get; private set; }
        /// <summary>
        /// Rises once for each accepted span and falls once for each successful close, never going
        /// below zero.
        /// </summary>
        public int OpenSpanCount { get; private set; }

        internal TraceContext(IBelnoniaAgentSettings settings,
            ITraceConverter traceConverter = null,
            ITraceWriter traceWriter = null, 
            IExceptionConverter exceptionConverter = null,
            ISpanWriter spanWriter = null)
        {
            _spans = new List<ISpan>();

            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _traceConverter = traceConverter ?? new CompositeTreeTraceConverter(settings);

            PlatformResolver platformResolver = new PlatformResolver();
            string hostName = platformResolver.ResolveHostName();

            if (_processId == 0)
               _processId = platformResolver.ResolveProcessId();

            _platformType = platformResolver.ResolvePlatformType();

            // With no override configured, the trace output directory (working directory plus
            // "log") is computed and written back into the settings object. Later contexts built
            // with the same settings then take that path as their override.
            string workingDirectoryOverride = settings.WorkingDirectoryOverride;
            if (string.IsNullOrWhiteSpace(workingDirectoryOverride))
            {
                var resolver = new DirectoryResolver(settings, platformResolver);
                workingDirectoryOverride = resolver.ResolveAgentTraceOutputDirectory();
                settings.WorkingDirectoryOverride = workingDirectoryOverride;
            }

            // When trace output is disabled no writer is created, and _traceWriter stays null.
            // Finish returns before writing in that case.
            if(!settings.DisableTraceOutput)
            {
                JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings();
                // Compact formatting makes each serialized trace a single line of JSON.
                jsonSerializerSettings.Formatting = Formatting.None;
                ISerializer serializer = new JsonDotNetSerializer(jsonSerializerSettings);

                _traceWriter = traceWriter ?? new Log4NetRollingFileSystemTraceWriter(serializer, workingDirectoryOverride, hostName, _processId);
            }

            _exceptionConverter = exceptionConverter ?? new ExceptionConverter();
            _spanWriter = spanWriter;
        }

        /// <summary>
        /// Registers a task for Finish to wait on, but only when spans are still open at Finish
        /// time.
        /// </summary>
        public void AddTask(Task task)
        {
            if(_tasks == null)
            {
                _tasks = new List<Task>();
            }

            _tasks.Add(task);
        }

        public void OpenSpan(ISpan span, ISpan parentSpan)
        {
            // Past the frame limit the span is dropped: it is not stored, not linked to a parent
            // and not counted. Any later CloseSpan for its call may therefore match some other
            // open span with the same name.
            if(OpenSpanCount >= _settings.MaximumFrameCount)
            {
                if (!_haveWarnedMaxTraceCount)
                {
                    AgentLog.Warn($"TraceContext OpenSpan: {span.Call} - Maximum Frame Count of {_settings.MaximumFrameCount} Reached");
                    _haveWarnedMaxTraceCount = true;
                }

                return;
            }

            lock (_spanLock)
            {
                // Only the most recent span is compared, so reopening that exact instance throws,
                // while re-adding an older instance does not.
                if (ReferenceEquals(span, _lastOpenedSpan))
                {
                    throw new InvalidOperationException("Duplicate span");
                }

                // The first span of an empty context becomes the root with no parent, and
                // parentSpan is ignored. If spans exist but none is current, neither branch runs
                // and the new span is stored unlinked.
                if(_spans.Count == 0 && _lastOpenedSpan == null)
                {
                    if (_settings.EnableDebugging)
                    {
                        AgentLog.Debug("TraceContext OpenSpan: " + span.Call + " - First span");
                    }
                }
                else if(_lastOpenedSpan != null)
                {
                    if (_settings.EnableDebugging)
                    {
                        AgentLog.Debug("TraceContext OpenSpan: " + span.Call + " - Child span of " + _lastOpenedSpan.Call);
                    }
                    // An explicit parentSpan takes precedence over the innermost span. Either way
                    // the child is appended to the parent's Children list, which is created on
                    // first use.
                    span.Parent = parentSpan ?? _lastOpenedSpan;
                    if(span.Parent.Children == null)
                    {
                        span.Parent.Children = new List<ISpan>();
                    }
                    span.Parent.Children.Add(span);
                }

                // Each accepted span becomes the new innermost span, so the next OpenSpan without
                // a parent nests under it.
                _spans.Add(span);
                _lastOpenedSpan = span;
                OpenSpanCount++;
            }
        }

        /// <summary>
        /// Gets the latest opened not closed span
        /// </summary>
        /// <returns></returns>
        private ISpan GetLastOpenedSpan()
        {
            // Order is by StartTime rather than insertion. Because OrderByDescending is stable,
            // spans with equal start times are taken in list order.
            return _spans.OrderByDescending(x => x.StartTime).FirstOrDefault(x => !x.IsClosed);
        }

        /// <summary>
        /// Gets the latest opened not closed span
        /// </summary>
        /// <returns></returns>
        private ISpan GetLastOpenedSpan(string call)
        {
            return _spans.OrderByDescending(x => x.StartTime).FirstOrDefault(x => !x.IsClosed && x.Call == call);
        }

        /// <summary>
        /// Get latest open span before passed time
        /// </summary>
        /// <param name="beforeTime"></param>
        /// <returns></returns>
        private ISpan GetLastOpenedSpan(decimal beforeTime)
        {
            // Picks the newest open span that started no later than the given time. For example,
            // with open spans starting at 10, 20 and 30 and a reference time of 25, the span at 20
            // is returned.
            return _spans.OrderByDescending(x => x.StartTime).FirstOrDefault(x => !x.IsClosed && x.StartTime <= beforeTime);
        }

        /// <summary>
        /// Searches in a fixed order: the innermost span if its call matches case-insensitively;
        /// then the first stored span when exactly one span counts as open; then open ancestors of
        /// the innermost span; finally the newest open span with an exactly equal call anywhere in
        /// the list. It returns the closed span or null.
        /// </summary>
        public ISpan CloseSpan(string call, decimal endTime)
        {
            ISpan closed = null;
            bool isClosed = false;
            lock (_spanLock)
            {
                ISpan rootSpan;
                ISpan foundInGraph;
                ISpan foundByCall;

                if (_lastOpenedSpan != null)
                {
                    if (_lastOpenedSpan.Call.Equals(call, StringComparison.OrdinalIgnoreCase))
                    {
                        if (_settings.EnableDebugging)
                        {
                            AgentLog.Debug("TraceContext CloseSpan: " + call + " - LastOpened matched call");
                        }

                        _lastOpenedSpan.Close(endTime);
                        closed = _lastOpenedSpan;
                        // Moving to the parent makes the enclosing span innermost again. If that
                        // parent is already closed, the check after the search replaces it.
                        _lastOpenedSpan = _lastOpenedSpan.Parent;
                        isClosed = true;

                    }
                    else
                    {
                        rootSpan = _spans.FirstOrDefault();
                        // With exactly one span counted as open, the first stored span is closed
                        // whatever its Call. Because OpenSpan gives the first span no parent,
                        // _lastOpenedSpan normally becomes null here.
                        if (rootSpan != null && OpenSpanCount == 1)
                        {
                            if (_settings.EnableDebugging)
                            {
                                AgentLog.Debug("TraceContext CloseSpan: " + call + " - Found root span");
                            }

                            rootSpan.Close(endTime);
                            closed = rootSpan;
                            _lastOpenedSpan = rootSpan.Parent;
                            isClosed = true;

                        }
                        else
                        {
                            // Walks up from the innermost span and closes the nearest open
                            // ancestor whose call matches, leaving the spans below it open. For
                            // example, if an outer method returns before an inner span closes, the
                            // outer span still closes.
                            for (var parent = _lastOpenedSpan.Parent; parent != null; parent = parent.Parent)
                            {
                                if (!parent.IsClosed && parent.Call.Equals(call, StringComparison.OrdinalIgnoreCase))
                                {
                                    parent.Close(endTime);
                                    _lastOpenedSpan = GetLastOpenedSpan(parent.StartTime);
                                    if (_settings.EnableDebugging)
                                    {
                                        AgentLog.Debug("TraceContext CloseSpan: " + call + " - Found span match via call in stack looking at parents");
                                    }
                                    isClosed = true;
                                    closed = parent;
                                    break;
                                }
                            }
                        }

                        //Span wasn't in immediate graph, search all spans
                        if (!isClosed)
                        {
                            // This fallback compares calls with ==, so it is case-sensitive,
                            // unlike the earlier matches.
                            foundInGraph = GetLastOpenedSpan(call);
                            if (foundInGraph != null)
                            {
                                foundInGraph.Close(endTime);
                                _lastOpenedSpan = GetLastOpenedSpan(foundInGraph.StartTime);
                                if (_settings.EnableDebugging)
                                {
                                    AgentLog.Debug("TraceContext CloseSpan: " + call + " - Found span match via call in span list");
                                }

                                isClosed = true;
                                closed = foundInGraph;
                            }
                        }
                    }

                }
                else
                {
                    if (_settings.EnableDebugging)
                    {
                        AgentLog.Debug("TraceContext CloseSpan: " + call + " - LastOpenSpan is null?");
                    }

                    // With no innermost span, only the list search applies, and _lastOpenedSpan
                    // remains null afterwards because the check below needs a non-null span.
                    foundByCall = GetLastOpenedSpan(call);
                    if (foundByCall != null)
                    {
                        foundByCall.Close(endTime);
                        if (_settings.EnableDebugging)
                        {
                            AgentLog.Debug("TraceContext CloseSpan: " + call + " - Found span match via call in span list after LastOpenSpan is null");
                        }

                        isClosed = true;
                        closed = foundByCall;
                    }
                }

                if (isClosed)
                {
                    // The guard keeps the count at zero if closes outnumber accepted opens.
                    if (OpenSpanCount > 0)
                    {
                        OpenSpanCount--;
                    }

                    if (_settings.EnableDebugging)
                    {
                        Props.DebugOpenSpansCount.Set(closed, OpenSpanCount);
                    }

                    // If the new innermost span is already closed, the method falls back to the
                    // newest open span overall, or to null when none remain.
                    if (_lastOpenedSpan?.IsClosed == true)
                    {
                        _lastOpenedSpan = GetLastOpenedSpan();
                    }
                }
                else if (_settings.EnableDebugging)
                {
                    AgentLog.Debug("TraceContext CloseSpan: failed to find span to close: " + RequestId + " - " + call);
                }
            }


            // Runs outside the lock and extends the end times of up to 15 ancestors so that they
            // cover the closed child.
            if (closed?.Parent != null)
            {
                TryAdjustSpanEndTime(closed.Parent, closed.EndTime, 1);
            }

            return closed;
        }

        /// <summary>
        /// Ensures we bump a parent end time if we have a child span closed end time after a parent.  Prevents async weirdness where 
        /// we close parents before we see child spans
        /// </summary>
        /// <param name="span"></param>
        /// <param name="endTime"></param>
        /// <param name="recursionDepth"></param>
        public static void TryAdjustSpanEndTime(ISpan span, decimal endTime, int recursionDepth)
        {
            if(span == null)
            {
                return;
            }

            // End times only ever move later. For example, a parent ending at 100 with a child
            // ending at 120 becomes 120, while a parent ending at 130 is left alone. Either way
            // the walk continues upward.
            if(endTime > span.EndTime)
            {
                span.SetEndTime(endTime);
            }

            // Depth starts at 1 from CloseSpan, so at most 15 spans are visited, which also ends a
            // walk along a cyclic Parent chain.
            if(span.Parent != null && recursionDepth < 15)
            {
                TryAdjustSpanEndTime(span.Parent, endTime, recursionDepth + 1);
            }
        }

        public void AddException(Exception ex, decimal timestamp)
        {
            // Without an innermost span the exception is not recorded anywhere.
            if (_lastOpenedSpan != null)
            {
                if (_settings.EnableDebugging)
                {
                    AgentLog.Debug("TraceContext Adding Exception - found current span: " + RequestId);
                }

                ITraceException exceptionRecord = _exceptionConverter.Convert(ex, timestamp);

                //Easy case is we have no exceptions in span - fill it
                if (_lastOpenedSpan.Exceptions == null)
                {
                    _lastOpenedSpan.Exceptions = new List<ITraceException>();
                }

                //If current span has exceptions we have to figure out if we want to replace an exception
                if (_lastOpenedSpan.Exceptions.Any())
                {
                    //Modified for loop to foreach iterating over numeric list calling .Remove clobbers IndexOutOfBounds should not mess with foreach
                    ITraceException preciseThrowableToRemove = null;
                    foreach (ITraceException t in _lastOpenedSpan.Exceptions)
                    {
                        bool isReplacement = this.ReplaceException(t, exceptionRecord);
                        if (isReplacement)
                        {
                            preciseThrowableToRemove = t;
                        }
                    }

                    // If several existing records qualify, only the last one found in the loop is
                    // removed.
                    if (preciseThrowableToRemove != null)
                    {
                        _lastOpenedSpan.Exceptions.Remove(preciseThrowableToRemove);
                    }
                }

                // The new record is always appended, so an exception with the same message that
                // does not refine an earlier one adds a second entry.
                _lastOpenedSpan.Exceptions.Add(exceptionRecord);
            }
        }

        /*
         * It is possible that there are 2 stack traces for the same error. One very precise and one more general 
         * Consider that code has thrown IIS.logger(error) Then somewhere in code we throw Exception e: and have
         * the code on line 123. 
         * What we want to record is error going from IIS to code line 123.
         * 
         * A = e: On line 123 - running in code
         * B = IIS.logger - running in IIS - thrown by code
         * C = A + B, A great dive down with no context and logger.warn() with full context
         * D = A + B + extra frames, A great dive down with no context and logger.warn() with full context and further up the call stack we've seen
         * 
         * We are detecting if we are in +C (more precise) or if we are at D (main case it's not finished diving down to the root cause)
         */
        private bool ReplaceException(ITraceException currentException, ITraceException newException) {

            // Returns true when the messages are equal and each frame method of the current record
            // matches the new record's frame at the same position. For example, current [A,B]
            // against new [A,B,C] is true, and against new [A] is false at counter 1. A current
            // record with no frames is replaced by any new record with the same message.
            if (currentException.Message != newException.Message) {
                return false;
            }

            //Compare the stack positions to determine if one of the exceptions is more precise
            for (int counter = 0; counter < currentException.Frames.Count; counter++) {
                //Ran past the end of the list no difference by throw pos
                if (counter+1 > newException.Frames.Count) {
                    return false;
                }

                if (currentException.Frames[counter].Method != newException.Frames[counter].Method) {
                    return false;
                }

            }
            return true;
        }

        public List<ISpan> GetSpans()
        {
            return _spans;
        }

        /// <summary>
        /// Refrain from sending out config initialization traces
        /// </summary>
        /// <returns></returns>
        public bool ShouldIgnoreTrace()
        {
            // A context with no spans has nothing to report.
            if (_spans.Count == 0)
            {
                return true;
            }
            if (_spans.Count == 1)
            {
                ISpan hostingSpan = _spans[0];
                // A lone ASP.NET Core hosting span is ignored unless it carries APPLICATION_PATH;
                // null props count as missing.
                if ("Microsoft.AspNetCore.Hosting.Internal.HostingApplication.ProcessRequestAsync" == hostingSpan.Call)
                {
                    if (!(hostingSpan.props?.ContainsKey("APPLICATION_PATH") ?? false))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns null without converting when tracing or trace output is disabled. Otherwise it
        /// returns the converted trace and also keeps it in FinalTrace. The task list is dropped on
        /// each normal return.
        /// </summary>
        public ITrace Finish()
        {
            if (_settings.EnableDebugging)
            {
                AgentLog.Debug("TraceContext Finish: " + RequestId);
            }

            if (_settings.DisableTracing)
            {
                _tasks = null;
                return null;
            }

            if (_settings.DisableTraceOutput)
            {
                _tasks = null;
                return null;
            }


            if (OpenSpanCount > 0)
            {
                if (_tasks != null)
                {
                    // One deadline is shared by all tasks, which caps the total wait near 60
                    // seconds. For example, if the first task takes 50 s, the next waits at most
                    // about 10 s. Once the deadline has passed, the timeout is clamped to zero
                    // rather than going negative.
                    DateTime toWait = DateTime.UtcNow.AddSeconds(60);
                    for (int i = 0; i < _tasks.Count; i++)
                    {
                        Task task = _tasks[i];
                        if (task != null && !task.IsCompleted)
                        {
                            AgentLog.Debug("Waiting for Task that was not completed");
                            Task.WaitAny(new[] { task }, TimeSpan.FromTicks(Math.Max(0, toWait.Subtract(DateTime.UtcNow).Ticks)));
                        }
                    }
                }


                if (_settings.EnableDebugging)
                {
                    AgentLog.Debug($"TraceContext Finish: {RequestId} - {OpenSpanCount} not closed");

                    // Tags each still-open span with a DEBUG_SPANNOTCLOSED property before
                    // conversion.
                    ISpan[] notClosed = _spans.Where(x => !x.IsClosed).ToArray();
                    foreach (ISpan span in notClosed)
                    {
                        if (span.props == null)
                        {
                            span.props = new Dictionary<string, string>();
                        }

                        span.props["DEBUG_SPANNOTCLOSED"] = "1";
                        AgentLog.Debug("Span not closed: " + span.Call + " begin time " + span.StartTime);
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(RequestId))
            {
                // A missing request id is filled from CallContextManager, and stays as it was if
                // that value is also blank.
                string reqId = CallContextManager.GetRequestId();
                if (!string.IsNullOrWhiteSpace(reqId))
                {
                    RequestId = reqId;
                }
            }

            if (_settings.EnableDebugging)
            {
                // Raw spans are written only in debug mode, and only when a span writer was passed
                // to the constructor.
                WriteSpans();
            }

            if (_settings.EnableDebugging)
            {
                AgentLog.Debug("TraceContext Finish: " + RequestId + " - Converting trace");
            }
            ITrace trace = _traceConverter.Convert(this);

            SetRootSpanProperties(trace);

            FinalTrace = trace;

            if (_settings.EnableDebugging)
            {
                AgentLog.Debug("TraceContext Finish: " + RequestId + " - Writing trace");
            }

            WriteTrace(trace);

            _tasks = null;

            return FinalTrace;
        }

        private void WriteSpans()
        {
            try
            {
                // Blocks until the async write completes. Failures are only logged at debug level,
                // so Finish goes on to convert and write the trace.
                _spanWriter?.WriteAsync(RequestId, _spans).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                AgentLog.Debug($"TraceContext WriteSpans failed - {RequestId} - {ex}");
            }
        }

        private void WriteTrace(ITrace trace)
        {
            try
            {
                if (trace != null)
                {
                    // Writer exceptions are swallowed here as well, so Finish still returns the
                    // trace after a failed write.
                    _traceWriter.Write(RequestId, trace);
                }
                else if (_settings.EnableDebugging)
                {
                    AgentLog.Debug("TraceContext WriteTrace failed trace was null - " + RequestId);
                }
            }
            catch (Exception ex)
            {
                AgentLog.Debug($"TraceContext WriteTrace failed - {RequestId} - {ex}");
            }
        }

        private void SetRootSpanProperties(IPropertyContainer span)
        {
            Props.TraceSource.Set(span, TraceSourceType.DOTNETCORE.ToString());
            Props.Category.Set(span, StringConstants.DotNetCoreSourceTypeTitleCase);
            Props.OsType.Set(span, _platformType.ToString());
            Props.ProcessId.Set(span, _processId);
            // Records the managed thread id of whichever thread calls Finish, not necessarily the
            // thread that opened the spans.
            Props.ThreadId.Set(span, System.Threading.Thread.CurrentThread.ManagedThreadId.ToString());
        }

        public void Dispose()
        {
            // Only sets the flag, so repeated calls have no further effect.
            if (!_disposing)
            {
                _disposing = true;

            }
        }
    }
}
