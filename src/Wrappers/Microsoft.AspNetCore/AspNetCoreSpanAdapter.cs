/*
 * Builds spans for ASP.NET Core requests from a request context that is read only through
 * reflection. The static BeginSpan and EndSpan entry points each construct a fresh adapter around
 * the context, apply the async and ignore flags, and hand it to a BelnoniaTracer; any exception is
 * logged and yields a null span. The overrides add the WEBAPP trace type on creation and, on
 * begin, copy scheme, host, path, method and status onto the span and derive a reporting URL.
 */
using Belnonia.Agent.Configuration;
using Belnonia.Agent.Logging;
using Belnonia.Agent.Tracing;
using static Belnonia.Agent.Tracing.Props;
using System;
using System.Reflection;

namespace Belnonia.Agent.Wrappers.Microsoft.AspNetCore
{
	public class AspNetCoreSpanAdapter : AbstractSpanAdapter
	{
		readonly object _httpCtx;

		public override string SpanSource => this.GetType().Name;

		public AspNetCoreSpanAdapter(IBelnoniaAgentSettings settings, string className, string methodName, object httpCtx) : base(settings, className, methodName)
		{
			// The context is required because BeginSpan reads every request property from it.
			_httpCtx = httpCtx ?? throw new ArgumentNullException(nameof(httpCtx));
		}

		public override ISpan CreateSpan()
		{
			var span = base.CreateSpan();
			TraceType.Set(span, Enums.TraceType.WEBAPP.ToString());
			return span;
		}

		public override ISpan BeginSpan(object obj = null)
		{
			var span = base.BeginSpan(obj);

			// Without a begin object only the base span is returned, with no request properties.
			if (obj == null)
				return span;

			var routeDataContext = GetPropertyValueAsObject(_httpCtx, "Request");
			var scheme = GetPropertyValueAsString(routeDataContext, "Scheme");

			var routeData = GetPropertyValueAsObject(_httpCtx, "Request");
			var host = GetPropertyValueAsString(GetPropertyValueAsObject(routeData, "Host"), "Host");
			var appPath = GetPropertyValueAsString(routeData, "PathBase");
			var path = GetPropertyValueAsString(routeData, "Path");
			var method = GetPropertyValueAsString(routeData, "Method");

			var response = GetPropertyValueAsObject(_httpCtx, "Response");
			var status = GetPropertyValueAsString(response, "StatusCode");

			// An empty or whitespace PathBase is recorded as "/" so the application path is never
			// blank; the URL below still uses the raw value.
			if (String.IsNullOrWhiteSpace(appPath))
			{
				ApplicationPath.Set(span, "/");
			}
			else
			{
				ApplicationPath.Set(span, appPath);
			}

			HostName.Set(span, host);
			Method.Set(span, method);
			Status.Set(span, status);
			Url.Set(span, scheme + "://" + host + appPath + path);

			// Reporting URL
			var hostExtension = System.Reflection.Assembly.Load("Microsoft.AspNetCore.Routing.Abstractions")?.GetType("Microsoft.AspNetCore.Routing.RoutingHttpContextExtensions");
			var getRouteValueMethod = hostExtension?.GetMethod("GetRouteValue");

			string controller = null;
			string action = null;
			if (getRouteValueMethod != null)
			{
				controller = getRouteValueMethod.Invoke(null, new object[] { _httpCtx, "controller" })?.ToString();
				action = getRouteValueMethod.Invoke(null, new object[] { _httpCtx, "action" })?.ToString();
			}

			string reportingUrl = null;
			// Both route values must be present: controller "Home" and action "Index" give
			// "Home.Index"; otherwise the raw request path is used, and nothing is set when that
			// is blank too.
			if (!String.IsNullOrWhiteSpace(controller) && !String.IsNullOrWhiteSpace(action))
			{
				reportingUrl = controller + "." + action;
			}
			else
			{
				reportingUrl = path;
			}
			if (!String.IsNullOrWhiteSpace(reportingUrl))
			{
				ReportingUrl.Set(span, reportingUrl);
			}

			return span;
		}
		protected override void SetCategories(ISpan span)
		{
			// Framework = ".NetCore"
			Category.Set(span, Enums.TraceSourceType.DOTNETCORE.ToString());
		}

		public static ISpan BeginSpan(string className, string methodName, object context, bool async = false, bool ignoreFrame = false)
		{
			ISpan span = null;

			try
			{
				var adapter = new AspNetCoreSpanAdapter(AgentConfig.Settings, className, methodName, context);
				if (async)
				{
					adapter.SetAsync();
				}
				if (ignoreFrame)
				{
					adapter.SetIgnored();
				}

				var tracer = new BelnoniaTracer(AgentConfig.Settings, adapter);
				span = tracer.BeginSpan(context);
			}
			catch (Exception ex)
			{
				AgentLog.Error("AspNetCoreSpanAdapter BeginSpan failed due to an exception", ex);
			}

			return span;
		}

		public static ISpan EndSpan(string className, string methodName, object obj, bool async = false, bool ignoreFrame = false)
		{
			ISpan span = null;

			try
			{
				var adapter = new AspNetCoreSpanAdapter(AgentConfig.Settings, className, methodName, obj);

				if (async)
				{
					adapter.SetAsync();
				}
				if (ignoreFrame)
				{
					adapter.SetIgnored();
				}

				var tracer = new BelnoniaTracer(AgentConfig.Settings, adapter);

				span = tracer.EndSpan(obj);
				// Unlike BeginSpan, ending also calls Finish on the tracer after the span is
				// ended.
				tracer.Finish();
			}
			catch (Exception ex)
			{
				AgentLog.Error("AspNetCoreSpanAdapter EndSpan failed due to an exception", ex);
			}

			return span;
		}
	}
}
