/*
 * Per-request tracing state. Spans open under a parent and close by call name and end time,
 * exceptions and tasks are collected, and Finish yields the final trace. The context can also say
 * whether its trace should be ignored.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Belnonia.Agent.Tracing
{
    public interface ITraceContext : IPropertyContainer, IDisposable
    {
        string RequestId { get; set; }

        string TraceId { get; set; }

        ITrace FinalTrace { get; }

        int OpenSpanCount { get; }

        void OpenSpan(ISpan span, ISpan parentSpan);

        ISpan CloseSpan(string call, decimal endTime);

        void AddException(Exception ex, decimal timestamp);

        List<ISpan> GetSpans();

        ITrace Finish();

        bool ShouldIgnoreTrace();

        void AddTask(Task task);
    }
}
