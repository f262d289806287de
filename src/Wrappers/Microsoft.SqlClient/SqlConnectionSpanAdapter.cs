/*
 * Records SQL Server connection opens as Database/Connect spans with the "sqlserver" provider.
 * BeginSpan reads the connection's DataSource and Database by reflection and stores each only when
 * it is non-blank. The static BeginSpan and EndSpan wrappers create a new adapter and
 * BelnoniaTracer per call, apply the async and ignore flags before starting or ending, and log and
 * return null on any exception. The EndSpan override only defers to the base class.
 */
using Belnonia.Agent.Configuration;
using Belnonia.Agent.Logging;
using Belnonia.Agent.Tracing;
using static Belnonia.Agent.Tracing.Props;
using System;

namespace Belnonia.Agent.Wrappers.Microsoft.SqlClient
{
	public class SqlConnectionSpanAdapter : AbstractSpanAdapter
	{
		public override string SpanSource
		{
			get
			{
				return this.GetType().Name;
			}
		}

		public SqlConnectionSpanAdapter(IBelnoniaAgentSettings settings, string className, string methodName) : base(settings, className, methodName)
		{
			if (String.IsNullOrWhiteSpace(className))
			{
				throw new ArgumentNullException(nameof(className));
			}
			// Blank names throw here; the static entry points log the exception and return null.
			if (String.IsNullOrWhiteSpace(methodName))
			{
				throw new ArgumentNullException(nameof(methodName));
			}
		}

		public override ISpan CreateSpan()
		{
			var span = base.CreateSpan();
			SqlProvider.Set(span, "sqlserver");
			return span;
		}

		public override ISpan BeginSpan(object obj = null)
		{
			var span = base.BeginSpan(obj);

			// A null connection yields the base span with no data source or database.
			if (obj == null)
				return span;

			var dataSource = GetPropertyValueAsString(obj, "DataSource");

			if (!String.IsNullOrWhiteSpace(dataSource))
			{
				SqlDataSource.Set(span, dataSource);
			}

			var database = GetPropertyValueAsString(obj, "Database");

			// Each property is set independently, so a connection reporting a data source but an
			// empty database records only the data source.
			if (!String.IsNullOrWhiteSpace(database))
			{
				SqlDatabase.Set(span, database);
			}

			return span;
		}

		public override ISpan EndSpan(object obj = null)
		{
			var span = base.EndSpan(obj);
			return span;
		}
		protected override void SetCategories(ISpan span)
		{
			// Ex: Connect SQL
			Category.Set(span, "Database");
			SubCategory.Set(span, "Connect");
		}

		protected override void SetComponents(ISpan span)
		{
			// Ex: Initialize Connection
			ComponentCategory.Set(span, "Database");
			ComponentDetail.Set(span, "Open Connection");
		}

		public static ISpan BeginSpan(string className, string methodName, object connection, bool async = false, bool ignoreFrame = false)
		{
			ISpan span = null;

			try
			{
				var adapter = new SqlConnectionSpanAdapter(AgentConfig.Settings, className, methodName);
				if (async)
				{
					adapter.SetAsync();
				}
				if (ignoreFrame)
				{
					adapter.SetIgnored();
				}

				var tracer = new BelnoniaTracer(AgentConfig.Settings, adapter);
				span = tracer.BeginSpan(connection);
			}
			catch (Exception ex)
			{
				AgentLog.Error("SqlConnectionSpanAdapter BeginSpan failed due to an exception", ex);
			}

			return span;
		}

		public static ISpan EndSpan(string className, string methodName, object obj, bool async = false, bool ignoreFrame = false)
		{
			ISpan span = null;

			try
			{
				var adapter = new SqlConnectionSpanAdapter(AgentConfig.Settings, className, methodName);

				if (async)
				{
					adapter.SetAsync();
				}
				// Flags are set on the adapter before it is handed to the tracer.
				if (ignoreFrame)
				{
					adapter.SetIgnored();
				}

				var tracer = new BelnoniaTracer(AgentConfig.Settings, adapter);
				span = tracer.EndSpan(obj);
			}
			catch (Exception ex)
			{
				AgentLog.Error("SqlConnectionSpanAdapter EndSpan failed due to an exception", ex);
			}

			return span;
		}
	}
} 
