/*
 * Turns a trace context's ordered span list into a tree of TraceFrame objects for output. Convert
 * builds the root frame and ProcessSpans walks the spans: the first becomes the root, a final span
 * repeating the root call (or the named AfterAction call) is merged into the root to extend its
 * end time, and the rest are turned into child frames by ProcessSpanChildrenRecursive, which
 * descends through each span's children. Every configured component runs on each span that is
 * visited. rootTrace.FrameCount caps the tree at MaximumFrameCount, and _lastEndTime, kept between
 * calls, supplies an end time when the root lacks one.
 */
using System;
using System.Collections.Generic;
using Belnonia.Agent.Configuration;
using Belnonia.Agent.Logging;
using Belnonia.Agent.Tracing.Contexts;
using Belnonia.Agent.Tracing.Converters.Components;

namespace Belnonia.Agent.Tracing.Converters
{
    public class CompositeTreeTraceConverter : ITraceConverter
    {
        private readonly IBelnoniaAgentSettings _settings;
        private readonly List<ITraceConverterComponent> _components;

        /// <summary>
        /// End time of the most recently built frame, in traversal order rather than the largest;
        /// it stays set between Convert calls on the same instance.
        /// </summary>
        private decimal _lastEndTime;

        /// <summary>
        /// Shared by every converter built without its own components; list order is the order in
        /// which Process runs on each span.
        /// </summary>
        private static readonly List<ITraceConverterComponent> DefaultOrderedComponents = new List<ITraceConverterComponent>()
                                                                                              {
                                                                                                  new ExceptionProcessorComponent(),
                                                                                                  new HttpClientFrameCleanupComponent(),
                                                                                                  new MvcCoreDiagnosticSourceActionsComponent()
                                                                                              };

        public CompositeTreeTraceConverter(IBelnoniaAgentSettings settings, List<ITraceConverterComponent> components = null)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            // Null or empty falls back to the defaults; a non-empty list is kept by reference, not
            // copied.
            if (components == null || components.Count <= 0)
            {
                components = DefaultOrderedComponents;
            }

            _components = components;
        }

        public ITrace Convert(ITraceContext ctx)
        {
            if (ctx == null)
            {
                if (_settings?.EnableDebugging == true)
                {
                    AgentLog.Debug("TraceConverter Convert: Context is null, cannot convert");
                }
                return null;
            }

            // A context without a request id yields no trace, since the id becomes the trace id
            // below.
            if (string.IsNullOrWhiteSpace(ctx.RequestId))
            {
                if (_settings?.EnableDebugging == true)
                {
                    AgentLog.Debug("TraceConverter Convert: " + ctx.RequestId + " - RequestID is null, cannot convert");
                }
                return null;
            }

            if (_settings?.EnableDebugging == true)
            {
                AgentLog.Debug("TraceConverter Convert: " + ctx.RequestId);
            }

            var frame = new TraceFrame();
            // The root frame is filled from context properties first, then gets trace version and
            // id, then is completed from the spans.
            frame.InjectProperties(ctx, true);

            Props.TraceVersion.Set(frame, _settings.TraceVersion);
            Props.TraceId.Set(frame, ctx.RequestId);

            var spans = ctx.GetSpans();

            ProcessSpans(ctx, frame, spans);
            return frame;
        }



        private void ProcessSpans(ITraceContext ctx, ITrace rootTrace, List<ISpan> spans)
        {
            var debugEnabled = _settings?.EnableDebugging ?? false;

            // Counts from 1 so that i == 1 marks the root span and i == spans.Count the last; an
            // empty list leaves the frame with context properties only, and a single span is
            // handled only as the root.
            for (var i = 1; i <= spans.Count; i++)
            {
                var span = spans[i - 1];
                if (i == 1)
                {
                    if (debugEnabled)
                    {
                        AgentLog.Debug("TraceConverter Convert: " + ctx.RequestId + " - " + span.Call + " - Found root span");
                        SetDebugProperties(_settings, span);
                    }

                    // Components see the root span before its properties are copied onto the root
                    // trace.
                    foreach (var component in _components)
                    {
                        component.Process(ctx, rootTrace, span);
                    }

                    rootTrace.InjectProperties(span, true);
                    // Runs after the span properties are injected, and writes only values that are
                    // not blank.
                    SetRootProperties(rootTrace);

                    rootTrace.call = span.Call;
                    rootTrace.reqBegin = span.StartTime;
                    rootTrace.reqEnd = span.EndTime;

                    continue;
                }

                if (i == spans.Count)
                {
                    //ending span
                    if (debugEnabled)
                    {
                        AgentLog.Debug("TraceConverter Convert: " + ctx.RequestId + " - " + span.Call + " - Found end span");
                    }

                    // Example: spans [A, B, A] give root A with child B, and the last A only moves
                    // the root end time; a last span with another call falls through and becomes a
                    // child frame like any other.
                    if (span.Call.Equals(rootTrace.call, StringComparison.OrdinalIgnoreCase) || span.Call.Equals("Microsoft.AspNetCore.Mvc.Internal.MvcCoreDiagnosticSourceExtensions.AfterAction", System.StringComparison.OrdinalIgnoreCase))
                    {
                        if (debugEnabled)
                        {
                            SetDebugProperties(_settings, span);
                        }

                        foreach (var component in _components)
                        {
                            component.Process(ctx, rootTrace, span);
                        }

                        rootTrace.InjectProperties(span, false);

                        rootTrace.reqEnd = span.EndTime;
                        continue;
                    }
                }

                // Reads the global AgentConfig.Settings, not the settings given to this converter.
                if (span.IsIgnored && !AgentConfig.Settings.KeepIgnoredFrames)
                {
                    if (debugEnabled)
                    {
                        AgentLog.Debug("TraceConverter Convert: " + ctx.RequestId + " - " + span.Call + " - Skipping ignored span");
                    }

                    continue;
                }

                // Only spans both not closed and without an end time are dropped; a closed span
                // with zero end time is kept.
                if (!span.IsClosed && span.EndTime == decimal.Zero)
                {
                    if (debugEnabled)
                    {
                        AgentLog.Warn("TraceConverter Convert: " + ctx.RequestId + " - " + span.Call + " - Skipping not closed span");
                    }
                    continue;
                }

                // Spans already reached as descendants of an earlier span were marked processed
                // during recursion, so this keeps them from appearing twice.
                if (span.IsProcessed)
                {
                    continue;
                }


                bool maxFramesReached;
                var frame = ProcessSpanChildrenRecursive(ctx, span, rootTrace, out maxFramesReached);
                if (maxFramesReached)
                {
                    if (debugEnabled)
                    {
                        AgentLog.Debug($"TraceConverter Convert: {ctx.RequestId} - {span.Call} - Maximum Frame Count of {_settings.MaximumFrameCount} Reached, adding truncation frame");
                    }

                    if (rootTrace.stacks == null)
                    {
                        rootTrace.stacks = new List<ITrace>();
                    }
                    // When the limit was hit before this span, frame is null and only the
                    // truncation frame is added.
                    if (frame != null)
                    {
                        rootTrace.stacks.Add(frame);
                    }
                    frame = new TraceFrame() { call = "Maximum Frame Count Reached - Trace Truncated" };
                    rootTrace.stacks.Add(frame);
                    rootTrace.FrameCount += frame.FrameCount;

                    if (rootTrace.reqEnd <= decimal.Zero)
                    {
                        if (debugEnabled)
                        {
                            AgentLog.Debug($"TraceConverter.Convert: {ctx.RequestId} - {span.Call} - Root trace has no end, setting it to lastEndTime of {_lastEndTime}");
                        }

                        rootTrace.reqEnd = _lastEndTime;
                    }

                    Props.Truncated.Set(rootTrace, true);
                    // Stops the walk, so remaining spans, including any end span, are not merged
                    // or counted.
                    break;
                }

                if (frame != null)
                {
                    if (rootTrace.stacks == null)
                    {
                        rootTrace.stacks = new List<ITrace>();
                    }
                    rootTrace.stacks.Add(frame);
                    rootTrace.FrameCount += frame.FrameCount;
                }

                // Reached for the last span only when it was neither merged nor skipped; if the
                // root still has no end, the end of the most recently built frame stands in.
                if (i == spans.Count && rootTrace.reqEnd <= decimal.Zero)
                {
                    //root span got skipped so it has no end time
                    if (debugEnabled)
                    {
                        AgentLog.Debug($"TraceConverter.Convert: {ctx.RequestId} - {span.Call} - Root trace has no end, setting it to lastEndTime of {_lastEndTime}");
                    }

                    rootTrace.reqEnd = _lastEndTime;
                }
            }
        }


        private ITrace ProcessSpanChildrenRecursive(ITraceContext ctx, ISpan span, ITrace rootTrace, out bool maxFramesReached)
        {
            if (_settings?.EnableDebugging == true)
            {
                AgentLog.Debug("TraceConverter ProcessChildrenRecursive: " + span.Call + " - Processing child");
            }

            maxFramesReached = false;
            // The check comes first, so once the count reaches the limit every further call,
            // including sibling children, returns null and sets the flag.
            if (rootTrace.FrameCount >= _settings.MaximumFrameCount)
            {
                if (_settings?.EnableDebugging == true)
                {
                    AgentLog.Warn($"TraceConverter ProcessChildrenRecursive: {span.Call} - Maximum Frame Count of {_settings.MaximumFrameCount} Reached, ending recursion");
                }

                maxFramesReached = true;
                return null;
            }

            // Components run on every span visited here, even ones later skipped as ignored.
            foreach (var component in _components)
            {
                component.Process(ctx, rootTrace, span);
            }
            // A lone child repeating its parent's call is treated as a duplicate: it receives the
            // parent's properties through InjectProperties and is marked ignored.
            if (span.Parent != null && span.Parent.Call == span.Call && span.Parent.Children.Count == 1)
            {
                span.InjectProperties(span.Parent);
                span.SetIgnored();
            }
            if (span.IsIgnored && !AgentConfig.Settings.KeepIgnoredFrames)
            {
                // An ignored leaf yields no frame but is still marked processed and counted toward
                // the limit; an ignored span with children goes on and gets a frame.
                if ((span.Children?.Count ?? 0) == 0)
                {
                    if (_settings?.EnableDebugging == true)
                    {
                        AgentLog.Debug("TraceConverter ProcessChildrenRecursive: " + span.Call + " - Skipping ignored child");
                    }

                    span.SetProcessed();
                    rootTrace.FrameCount++;
                    return null;
                }
            }

            var frame = new TraceFrame();

            if (_settings?.EnableDebugging == true)
            {
                SetDebugProperties(_settings, span);
            }

            frame.InjectProperties(span);
            frame.call = span.Call;
            frame.reqBegin = span.StartTime;
            frame.reqEnd = span.EndTime;

            _lastEndTime = frame.reqEnd;
            {
                string url;
                // The reporting url of any span visited is copied to the root, so the last one
                // found wins.
                if (Props.ReportingUrl.Exists(span) && Props.ReportingUrl.TryGet(span, out url) && !string.IsNullOrWhiteSpace(url))
                {
                        Props.ReportingUrl.Set(rootTrace, url);
                }
            }

            if ((span.Children?.Count ?? 0) > 0)
            {
                if (_settings?.EnableDebugging == true)
                {
                    AgentLog.Debug("TraceConverter ProcessChildrenRecursive: " + span.Call + " - Processing children");
                }

                if (frame.stacks == null)
                {
                    frame.stacks = new List<ITrace>();
                }
                foreach (var item in span.Children)
                {
                    if (_settings?.EnableDebugging == true)
                    {
                        AgentLog.Debug("TraceConverter ProcessChildrenRecursive: " + span.Call + " - Processing child " + item.Call);
                    }

                    // Depth-first: the child's whole subtree is built before the next child;
                    // maxFramesReached is taken from each child call in turn.
                    var childFrame = ProcessSpanChildrenRecursive(ctx, item, rootTrace, out maxFramesReached);


                    // Ignored children with no frames of their own are dropped; those with frames
                    // are kept here and flattened below.
                    if (item.IsIgnored && !AgentConfig.Settings.KeepIgnoredFrames && (childFrame?.stacks?.Count ?? 0) == 0)
                    {
                        continue;
                    }

                    if (childFrame != null)
                    {
                        frame.stacks.Add(childFrame);
                    }
                }
            }

            // Marked and counted after its children, so each span counts once however deep it
            // lies.
            span.SetProcessed();
            rootTrace.FrameCount++;

            if (!AgentConfig.Settings.KeepIgnoredFrames)
            {
                List<ITrace> removeTrace = null;
                // The count is taken before the loop, so frames appended during it are not scanned
                // again; deeper levels were already flattened by their own recursive call.
                var count = frame?.stacks?.Count ?? 0;
                for (var i = 0; i < count; i++)
                {
                    var item = frame.stacks[i];
                    if (item.IsIgnored() && item.stacks.Count > 0)
                    {
                        // Example: stacks [X(ignored, [c1, c2]), Y] become [Y, c1, c2]; the
                        // promoted frames are appended at the end, after later siblings.
                        frame.stacks.AddRange(item.stacks);
                        if (removeTrace == null)
                        {
                            removeTrace = new List<ITrace>();
                        }
                        removeTrace.Add(item);
                    }
                }

                if (removeTrace != null)
                {
                    foreach (var item in removeTrace)
                    {
                        frame.stacks.Remove(item);
                    }
                }
            }
            return frame;
        }

        private static void SetRootProperties(ITrace frame)
        {
            // Values stored earlier through CallContextManager.Set under the property keys; blank
            // ones leave the root unchanged.
            var appName = CallContextManager.Get(Props.ApplicationName.Key);
            if (!string.IsNullOrWhiteSpace(appName))
            {
                Props.ApplicationName.Set(frame, appName);
            }

            var env = CallContextManager.Get(Props.ApplicationEnvironment.Key);
            if (!string.IsNullOrWhiteSpace(env))
            {
                Props.ApplicationEnvironment.Set(frame, env);
            }

            var fileSystemPath = CallContextManager.Get(Props.ApplicationFileSystemPath.Key);
            if (!string.IsNullOrWhiteSpace(fileSystemPath))
            {
                Props.ApplicationFileSystemPath.Set(frame, fileSystemPath);
            }

            var traceTarget = CallContextManager.Get(Props.TraceTarget.Key);
            if (!string.IsNullOrWhiteSpace(traceTarget))
            {
                Props.TraceTarget.Set(frame, traceTarget);
            }
        }

        private static void SetDebugProperties(IBelnoniaAgentSettings settings, ISpan span)
        {
        }
    }
}
