/*
 * SqlClient hooks that pair the start of a command with its completion through the call context.
 * ExecuteCommand_Begin creates a span and tags it with the command object's hash code. It stores
 * the span under the "StartSqlCommand" key and records the command text, truncated to the
 * configured maximum. OnDoneProc_Begin and OnStatementCompleted_Begin pass a row count to
 * CompleteSqlQuery, which looks up that stored span, sets its row count once and adds a closed,
 * ignored child span. Begin must have run in the same call context first, or completion does
 * nothing.
 */
using System;
using FastMember;
using Belnonia.Agent.Tracing;
using Belnonia.Agent.Configuration;

namespace Belnonia.Agent.Wrappers.Microsoft.SqlClient
{
    public class SqlCommandWrapper : WrapperBase
    {
        public static void ExecuteCommand_Begin(string className, string methodName, object arg)
        {
            try
            {
                if (EnableDebugging)
                    Logging.AgentLog.Debug("SqlCommandWrapper ExecuteCommand_Begin - " + className + "." + methodName);

                // VERY IMPORANT! Do not call GenericSpanAdapter.BeginSpan(). SqlCommand is a high intensity 
                // call due to the 1+N problem. This can have a high impact on performance if other wrappers 
                // are added in this hot path.

                if (arg == null)
                    return;

                var tracer = BelnoniaTracer.CreateSpan(className, methodName);
               
                // The hash code links later completions to this command: CompleteSqlQuery only
                // acts when its arg hashes to this same string.
                Props.ParentTaskId.Set(tracer, arg.GetHashCode().ToString());

                // CompleteSqlQuery reads the span back from this key, which is the only link
                // between the start and the completion hooks.
                Threading.CallContext.SetData("StartSqlCommand", tracer);

                // get sql command
                string commandText = ObjectAccessor.Create(arg, true)["CommandText"].ToString();
                if (!string.IsNullOrWhiteSpace(commandText))
                {
                    // If Settings is null, the lifted comparison with null is false and no
                    // truncation happens. Example: with a maximum of 4000, a 5000-character
                    // command keeps its first 4000 characters and is flagged as truncated.
                    if (commandText.Length > AgentConfig.Settings?.MaximumSqlCharLength)
                    {
                        commandText = commandText.Substring(0, AgentConfig.Settings.MaximumSqlCharLength);
                        Props.SqlCommandIsTruncated.Set(tracer, true);
                    }

                    Props.SqlCommand.Set(tracer, commandText);
                }

            }
            catch (Exception ex)
            {
                Logging.AgentLog.Error("Error with sql wrapper", ex);
            }
        }

        public static void OnDoneProc_Begin(string className, string methodName, object arg)
        {
            if (EnableDebugging)
                Logging.AgentLog.Debug("SqlCommandWrapper OnDoneProc_Begin - " + className + "." + methodName);

            try
            {
                // The field is unboxed straight to int, so a null or non-int value throws and is
                // logged as an error below.
                int rowsAffected = (int)ReflectionHelper.GetFieldValueAsObject(arg, "_rowsAffected");
                CompleteSqlQuery(className, methodName, arg, rowsAffected);
            }
            catch (Exception ex)
            {
                Logging.AgentLog.Error("Completing Sql query", ex);
            }
        }

        public static void OnStatementCompleted_Begin(string className, string methodName, object arg, int count)
        {
            if (EnableDebugging)
                Logging.AgentLog.Debug("SqlCommandWrapper OnStatementCompleted_Begin - " + className + "." + methodName);

            try
            {
                CompleteSqlQuery(className, methodName, arg, count);
            }
            catch (Exception ex)
            {
                Logging.AgentLog.Error("Completing Sql query", ex);
            }
        }

        public static void CompleteSqlQuery(string className, string methodName, object arg, int count)
        {
            var startSqlCommand = Threading.CallContext.GetData("StartSqlCommand") as ISpan;
            if (startSqlCommand != null)
            {
                string parentCommand = null;
                Props.ParentTaskId.TryGet(startSqlCommand, out parentCommand);
                // An empty or missing parent id accepts any arg; otherwise the arg must hash to
                // the id recorded by ExecuteCommand_Begin.
                if (string.IsNullOrEmpty(parentCommand) || parentCommand == arg.GetHashCode().ToString())
                {
                    // Only the first completion sets the row count; later completions for the same
                    // span leave it unchanged but still add a child span.
                    if (!Props.SqlNumberOfRows.Exists(startSqlCommand))
                        Props.SqlNumberOfRows.Set(startSqlCommand, count);


                    var tracer = BelnoniaTracer.CreateClosedChildSpan(startSqlCommand, className, methodName);
                    tracer.SetIgnored();
                }
            }
        }
    }
}
