/*
 * Trace converter step that checks its three arguments and renames any span whose call is
 * HttpClient's HandleFinishSendAsyncCleanup, matched case-insensitively, to "Request cleanup"; the
 * rename casts to the concrete Span type.
 */
using System;

namespace Belnonia.Agent.Tracing.Converters.Components
{
	public class HttpClientFrameCleanupComponent : ITraceConverterComponent
	{
		public void Process(ITraceContext ctx, ITrace trace, ISpan span)
		{
			if (ctx == null)
				throw new ArgumentNullException(nameof(ctx));
			if (trace == null)
				throw new ArgumentNullException(nameof(trace));
			if (span == null)
				throw new ArgumentNullException(nameof(span));

			// Clean up the junky section title
			if (span.Call.Equals("System.Net.Http.HttpClient.HandleFinishSendAsyncCleanup", StringComparison.OrdinalIgnoreCase))
			{
				((Span)span).Call = "Request cleanup";
			}
		}
	}
}
