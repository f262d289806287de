/*
 * A timed node in a span tree with parent and child links, properties, exceptions and decimal
 * start and end times. Its ignored, processed and closed flags are read-only and change through
 * SetIgnored, SetProcessed and Close.
 */
using System.Collections.Generic;

namespace Belnonia.Agent.Tracing
{
    public interface ISpan : IPropertyContainer
    {
        ISpan Parent { get; set; }

        List<ISpan> Children { get; set; }

        bool IsIgnored { get; }

        bool IsProcessed { get; }

        decimal StartTime { get; }

        decimal EndTime { get; }

        decimal? EndSpanTime { get; }

        string Call { get; }

        bool IsClosed { get; }

        List<ITraceException> Exceptions { get; set; }

        void SetIgnored();

        void SetProcessed();

        void Close(decimal endTime);

        void SetStartTime(decimal time);

        void SetEndTime(decimal time);
    }
}
