using System;
using Belnonia.Agent.Logging;
using static Belnonia.Agent.Tracing.Props;
using FastMember;

namespace Belnonia.Agent.Wrappers.Database
{
    /// <seealso cref="Belnonia.Agent.Wrappers.WrapperBase" />
    public class MySQLWrapper : WrapperBase
    {
        /// <summary>
        /// This method captures the trace for all new connections created to MySQL database.
        /// It will only apply for methods that create a new Connection object.
        /// </summary>
        /// <param name="className"></param>
        /// <param name="methodName"></param>
        /// <param name="arg"></param>
        public static void Connection_Begin(string className, string methodName, object arg)
        {
            // Failures, including missing properties, are logged and swallowed, so this hook never
            // throws into the connection call.
            try
            {
                if (EnableDebugging)
                {
                    AgentLog.Debug("Connection_Begin - " + className + "." + methodName);
                }

                // The span is opened before the argument is read, so a failed read still leaves a
                // span tagged "MySQL" with no database.
                var span = GenericSpanAdapter.BeginSpan(className, methodName);
                Category.Set(span, "MySQL");

                // don't record connection string for security/legal/logging/payload size reasons
                if (arg != null)
                {
                    // FastMember reads "Database" by name. A missing member throws and is logged
                    // here, and a non-string value fails the cast.
                    var database = (string)ObjectAccessor.Create(arg)["Database"];
                    SqlDatabase.Set(span, database);
                }
            }
            catch (Exception ex)
            {
                AgentLog.Error("#MySQLWrapper #Connection_Begin Error getting property", ex);
            }
        }

        /// <summary>
        /// This method captures the trace for all MySQL "Exec" commands
        /// </summary>
        /// <param name="className"></param>
        /// <param name="methodName"></param>
        /// <param name="arg"></param>
        public static void Execute_Begin(string className, string methodName, object arg)
        {
            // Same shape as Connection_Begin, but this one records CommandText as SqlCommand.
            try
            {
                if (EnableDebugging)
                {
                    AgentLog.Debug("Execute_Begin - " + className + "." + methodName);
                }

                var span = GenericSpanAdapter.BeginSpan(className, methodName);
                Category.Set(span, "MySQL");

                // NOTE: Skipping Connection and Transaction properties since it's less likely
                //       they will be used to trace queries
                if (arg != null)
                {
                    // The full query text is stored as it is, so a null CommandText sets a null
                    // command.
                    var queryText = (string)ObjectAccessor.Create(arg)["CommandText"];
                    SqlCommand.Set(span, queryText);
                }
            }
            catch (Exception ex)
            {
                AgentLog.Error("#MySQLWrapper #Execute_Begin Error getting property", ex);
            }
        }
    }
}
