/*
 * Trace converter step for the MVC BeforeAction and AfterAction diagnostic spans. For either call
 * name, matched case-insensitively, it first calls InjectProperties on the trace with the span and
 * true, and only then marks the span ignored. Other spans pass through unchanged, and null
 * arguments throw.
 */
using System;

namespace Belnonia.Agent.Tracing.Converters.Components
{
	public class MvcCoreDiagnosticSourceActionsComponent : ITraceConverterComponent
	{
		public void Process(ITraceContext ctx, ITrace trace, ISpan span)
		{
			if (ctx == null)
				throw new ArgumentNullException(nameof(ctx));
			if (trace == null)
				throw new ArgumentNullException(nameof(trace));
			if (span == null)
				throw new ArgumentNullException(nameof(span));

			if (span.Call.Equals("Microsoft.AspNetCore.Mvc.Internal.MvcCoreDiagnosticSourceExtensions.BeforeAction", StringComparison.OrdinalIgnoreCase)
				|| span.Call.Equals("Microsoft.AspNetCore.Mvc.Internal.MvcCoreDiagnosticSourceExtensions.AfterAction", StringComparison.OrdinalIgnoreCase))
			{
				trace.InjectProperties(span, true);
				span.SetIgnored();
			}
		}
	}
}
