/*
 * Opens a span when an Oracle command executes, tagging it with the OracleDB category and the SQL
 * text read by reflection from the command object passed in as arg.
 */
using Belnonia.Agent.Logging;
using static Belnonia.Agent.Tracing.Props;
using System;
using FastMember;

namespace Belnonia.Agent.Wrappers.Database
{
    public class OracleDBWrapper : WrapperBase
    {
        public static void Execute_Begin(string className, string methodName, object arg)
        {
            try
            {
                if (EnableDebugging)
                {
                    AgentLog.Debug("Execute_Begin - " + className + "." + methodName);
                }

                var span = GenericSpanAdapter.BeginSpan(className, methodName);
                Category.Set(span, "OracleDB");

                if (arg != null)
                {
                    // The indexer and cast throw if arg has no CommandText member or its value is
                    // not a string; the catch logs that and leaves the span with only its
                    // category.
                    var queryText = (string)ObjectAccessor.Create(arg)["CommandText"];
                    SqlCommand.Set(span, queryText);
                }
            }
            catch (Exception ex)
            {
                AgentLog.Error("#OracleDBWrapper #Execute_Begin Error getting property", ex);
            }
        }
    }
}
