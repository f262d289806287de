/*
 * Hook for opening a SQL connection. It creates a span and records the connection's DataSource and
 * Database properties, read through a FastMember accessor, skipping blank values. A null
 * connection returns before any span is made, and exceptions are logged as errors.
 */
using FastMember;
using Belnonia.Agent.Tracing;
using System;

namespace Belnonia.Agent.Wrappers.Microsoft.SqlClient
{
    public class SqlConnectionWrapper : WrapperBase
    {
        public static void Open_Begin(string className, string methodName, object arg)
        {
            try
            {
                if (EnableDebugging)
                    Logging.AgentLog.Debug("Open_Begin - " + className + "." + methodName);

                if (arg == null)
                    return;

                var tracer = BelnoniaTracer.CreateSpan(className, methodName);
                var accessor = ObjectAccessor.Create(arg);

                string dataSource = accessor["DataSource"].ToString();
                if (!string.IsNullOrWhiteSpace(dataSource))
                    Props.SqlDataSource.Set(tracer, dataSource);

                // Database is read only after DataSource, so an exception on DataSource leaves
                // both unset.
                string database = accessor["Database"].ToString();
                if (!string.IsNullOrWhiteSpace(database))
                    Props.SqlDatabase.Set(tracer, database);
            }
            catch(Exception ex)
            {
                Logging.AgentLog.Error("Error with sql connection", ex);
            }
        }
    }
}
