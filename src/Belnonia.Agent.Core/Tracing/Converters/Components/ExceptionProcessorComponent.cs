/*
 * Adds every exception recorded on a span to the trace's exception set, creating the set on first
 * use.
 */
using System.Collections.Generic;

namespace Belnonia.Agent.Tracing.Converters.Components
{
    public class ExceptionProcessorComponent : ITraceConverterComponent
    {
        public void Process(ITraceContext ctx, ITrace trace, ISpan span)
        {
            if (span.Exceptions != null && span.Exceptions.Count > 0)
            {
                if (trace.exceptions == null)
                {
                    // A HashSet, so an exception already collected from another span is not added
                    // twice.
                    trace.exceptions = new HashSet<ITraceException>();
                }

                foreach (var ex in span.Exceptions)
                {
                    trace.exceptions.Add(ex);
                }
            }
        }
    }
}
