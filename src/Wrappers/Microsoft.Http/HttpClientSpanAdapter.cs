/*
 * Records outgoing HttpClient calls as "Web External" spans. The static BeginSpan and EndSpan
 * entry points build a new adapter per call, apply the async and ignore flags, and run it through
 * a BelnoniaTracer, logging any exception and returning null in that case. Request details are
 * taken only at the end, from the response object: status code, HTTP method and request URI.
 */
using Belnonia.Agent.Configuration;
using Belnonia.Agent.Logging;
using Belnonia.Agent.Tracing;
using static Belnonia.Agent.Tracing.Props;
using System;

namespace Belnonia.Agent.Wrappers.Microsoft.Http
{
	public class HttpClientSpanAdapter : AbstractSpanAdapter
	{
		public override string SpanSource
		{
			get
			{
				return this.GetType().Name;
			}
		}

		public HttpClientSpanAdapter(IBelnoniaAgentSettings settings, string className, string methodName) : base(settings, className, methodName)
		{
			// Both names are required; a blank value throws before any span is built, which the
			// static entry points catch and log.
			if (String.IsNullOrWhiteSpace(className))
			{
				throw new ArgumentNullException(nameof(className));
			}
			if (String.IsNullOrWhiteSpace(methodName))
			{
				throw new ArgumentNullException(nameof(methodName));
			}
		}

		public override ISpan EndSpan(object obj = null)
		{
			var span = base.EndSpan(obj);

			// Note: Can't get obj.IsSuccessStatusCode because it uses deferred execution. Then we don't have the proper SpanId.
			var statusCode = obj == null ? null : ((int)GetPropertyValueAsObject(obj, "StatusCode")).ToString();
			var method = GetPropertyValueAsString(GetPropertyValueAsObject(obj, "RequestMessage"), "Method");
			var url = GetPropertyValueAsString(GetPropertyValueAsObject(obj, "RequestMessage"), "RequestUri");
			Status.Set(span, statusCode);
			Method.Set(span, method);
			Url.Set(span, url);
			return span;
		}
		protected override void SetCategories(ISpan span)
		{

			Category.Set(span, "Web External");
			SubCategory.Set(span, "Execute");
		}

		/// <summary>
		/// Overrides the base with no action, so no component properties are added to these spans.
		/// </summary>
		protected override void SetComponents(ISpan span)
		{
		}

		public static ISpan BeginSpan(string className, string methodName, object client, bool async = false, bool ignoreFrame = false)
		{
			ISpan span = null;

			try
			{
				var adapter = new HttpClientSpanAdapter(AgentConfig.Settings, className, methodName);
				if (async)
				{
					adapter.SetAsync();
				}
				if (ignoreFrame)
				{
					adapter.SetIgnored();
				}

				var tracer = new BelnoniaTracer(AgentConfig.Settings, adapter);
				span = tracer.BeginSpan(client);
			}
			catch (Exception ex)
			{
				AgentLog.Error("HttpClientSpanAdapter BeginSpan failed due to an exception", ex);
			}

			return span;
		}

		public static ISpan EndSpan(string className, string methodName, object response, bool async = false, bool ignoreFrame = false)
		{
			ISpan span = null;

			try
			{
				var adapter = new HttpClientSpanAdapter(AgentConfig.Settings, className, methodName);
				if (async)
				{
					adapter.SetAsync();
				}
				if (ignoreFrame)
				{
					adapter.SetIgnored();
				}

				var tracer = new BelnoniaTracer(AgentConfig.Settings, adapter);
				span = tracer.EndSpan(response);
			}
			catch (Exception ex)
			{
				AgentLog.Error("HttpClientSpanAdapter EndSpan failed due to an exception", ex);
			}

			return span;
		}
	}
}
