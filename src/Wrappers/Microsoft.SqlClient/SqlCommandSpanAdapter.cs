/*
 * Records SQL Server command execution as Database/Execute spans tagged with the "sqlserver"
 * provider. The static BeginSpan receives the command object, and the begin override reads its
 * CommandText by reflection, capping it at the configured maximum length. The static EndSpan takes
 * no object, so ending adds nothing command-specific. Both entry points create a fresh adapter and
 * BelnoniaTracer per call and return null after logging if anything throws.
 */
using Belnonia.Agent.Configuration;
using Belnonia.Agent.Logging;
using Belnonia.Agent.Tracing;
using static Belnonia.Agent.Tracing.Props;
using System;

namespace Belnonia.Agent.Wrappers.Microsoft.SqlClient
{
	public class SqlCommandSpanAdapter : AbstractSpanAdapter
	{
		public override string SpanSource
		{
			get
			{
				return this.GetType().Name;
			}
		}

		public SqlCommandSpanAdapter(IBelnoniaAgentSettings settings, string className, string methodName) : base(settings, className, methodName)
		{
			// Blank class or method names throw here; the static entry points catch this and
			// return null.
			if (String.IsNullOrWhiteSpace(className))
			{
				throw new ArgumentNullException(nameof(className));
			}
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

			if (obj == null)
				return span;

			var commandText = GetPropertyValueAsString(obj, "CommandText");

			// Blank command text leaves the SQL properties unset. With a maximum of 100
			// characters, a 250-character command keeps its first 100 and is flagged as truncated,
			// while one of exactly 100 is kept whole.
			if (!String.IsNullOrWhiteSpace(commandText))
			{
				// Check if we need to trim the command
				if (commandText.Length > this.Settings.MaximumSqlCharLength)
				{
					commandText = commandText.Substring(0, this.Settings.MaximumSqlCharLength);
					SqlCommandIsTruncated.Set(span, true);
				}

				SqlCommand.Set(span, commandText);
			}

			return span;
		}
		protected override void SetCategories(ISpan span)
		{
			// Ex: Db Query
			Category.Set(span, "Database");
			SubCategory.Set(span, "Execute");
		}

		protected override void SetComponents(ISpan span)
		{
			// Ex: Execute SQL
			ComponentCategory.Set(span, "DB Query");
			ComponentDetail.Set(span, "Execute SQL Query");
		}

		public static ISpan BeginSpan(string className, string methodName, object command, bool async = false, bool ignoreFrame = false)
		{
			ISpan span = null;

			try
			{
				var adapter = new SqlCommandSpanAdapter(AgentConfig.Settings, className, methodName);
				if (async)
				{
					adapter.SetAsync();
				}
				if (ignoreFrame)
				{
					adapter.SetIgnored();
				}

				var tracer = new BelnoniaTracer(AgentConfig.Settings, adapter);
				span = tracer.BeginSpan(command);
			}
			catch (Exception ex)
			{
				AgentLog.Error("SqlCommandSpanAdapter BeginSpan failed due to an exception", ex);
			}

			return span;
		}

		/// <summary>
		/// No result object is passed to the tracer when the command ends.
		/// </summary>
		public static ISpan EndSpan(string className, string methodName, bool async = false, bool ignoreFrame = false)
		{
			ISpan span = null;

			try
			{
				var adapter = new SqlCommandSpanAdapter(AgentConfig.Settings, className, methodName);

				if (async)
				{
					adapter.SetAsync();
				}
				if (ignoreFrame)
				{
					adapter.SetIgnored();
				}

				var tracer = new BelnoniaTracer(AgentConfig.Settings, adapter);
				span = tracer.EndSpan();
			}
			catch (Exception ex)
			{
				AgentLog.Error("SqlCommandSpanAdapter EndSpan failed due to an exception", ex);
			}

			return span;
		}
	}
}
