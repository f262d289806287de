/*
 * A frame in a trace tree that holds a call name, begin and end times, nested frames in stacks, a
 * set of exceptions and a frame count. FindFrames takes an optional filter and runs either over
 * its own stacks or over a supplied list.
 */
using System;
using System.Collections.Generic;

namespace Belnonia.Agent.Tracing
{
    public interface ITrace : IPropertyContainer
    {
        string call { get; set; }
        decimal reqBegin { get; set; }
        decimal reqEnd { get; set; }
        List<ITrace> stacks { get; set; }
        HashSet<ITraceException> exceptions { get; set; }
        int FrameCount { get; set; }

        string GetTraceId();

        void SetTraceId(string traceId);

        IEnumerable<ITrace> FindFrames(Func<ITrace, bool> frameSelector = null);

        IEnumerable<ITrace> FindFrames(List<ITrace> stacks, Func<ITrace, bool> frameSelector = null);

        bool IsIgnored();
    }
}
