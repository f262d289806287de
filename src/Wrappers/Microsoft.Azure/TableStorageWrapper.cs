using FastMember;
using Belnonia.Agent.Logging;
using static Belnonia.Agent.Tracing.Props;
using Belnonia.Agent.Wrappers;
using System;
using System.Diagnostics;
using System.Reflection.Emit;

namespace Belnonia.Agent.Wrappers.Microsoft.Azure
{
    public class TableStorageWrapper : WrapperBase
    {
        #region ExecuteCommand

        /// <summary>
        /// There is only one public method that calls ExecuteCommand covered in this method:
        /// Microsoft.WindowsAzure.Storage.Table.TableBatchOperation.ExecuteAsync(CloudTableClient client, CloudTable table, TableRequestOptions requestOptions, OperationContext operationContext, CancellationToken cancellationToken)
        /// </summary>
        /// <param name="className"></param>
        /// <param name="methodName"></param>
        /// <param name="arg"></param>
        public static void ExecuteCommand_Begin(string className, string methodName, object arg)
        {
            // Failures are logged and swallowed, so the storage call is never interrupted.
            try
            {
                if (EnableDebugging)
                {
                    AgentLog.Debug("ExecuteCommand_Begin - " + className + "." + methodName);
                }

                // The category is set before arg is read, so a failed read still leaves a tagged
                // span.
                var span = GenericSpanAdapter.BeginSpan(className, methodName);
                Category.Set(span, "AzureTableStorage");

                // Table name will come from CloudTable instance
                if (arg != null)
                {
                    var accessor = ObjectAccessor.Create(arg);
                    // The cast throws if Name is not a string. A null Name stores a null Info.
                    var name = (string)accessor["Name"];

                    Info.Set(span, name);
                }
            }
            catch (Exception ex)
            {
                AgentLog.Error("#TableStorageWrapper #ExecuteCommand_Begin Error getting property", ex);
            }
        }

        #endregion ExecuteCommand

        #region ExecuteQueryAsync

        /// <summary>
        /// There are only two public methods that calls ExecuteQuery covered in this method:
        /// Microsoft.WindowsAzure.Storage.Table.TableQuery&lt;T&gt;.ExecuteAsync(Action&lt;TableQuerySegment&lt;TElement&gt;&gt; continuation), by overriding ExecuteAsync(TableContinuationToken token, TableRequestOptions requestOptions, OperationContext operationContext, CancellationToken ct)
        /// Microsoft.WindowsAzure.Storage.Table.TableQuery&lt;T&gt;.ExecuteQuerySegmentedAsync(TableContinuationToken token, Action&lt;TableQuerySegment&lt;TElement&gt;&gt; continuation), by overriding ExecuteQuerySegmentedAsync(TableContinuationToken token, TableRequestOptions requestOptions, OperationContext operationContext)
        /// </summary>
        /// <param name="className"></param>
        /// <param name="methodName"></param>
        /// <param name="instance"></param>
        /// <param name="continuationToken"></param>
        /// <param name="client"></param>
        /// <param name="key"></param>
        public static void ExecuteQuery_Begin(string className, string methodName, object instance, object continuationToken, object client, string key)
        {
            // Only key is recorded. instance, continuationToken and client are accepted but never
            // read.
            try
            {
                if (EnableDebugging)
                {
                    AgentLog.Debug("ExecuteQuery_Begin - " + className + "." + methodName);
                }

                var span = GenericSpanAdapter.BeginSpan(className, methodName);
                Category.Set(span, "AzureTableStorage");

                // NOTE: Skipping logging operation, partitionKey and rowKey which will require use reflection to get into expression elements
                if (!string.IsNullOrEmpty(key))
                {
                    Info.Set(span, key);
                }
            }
            catch (Exception ex)
            {
                AgentLog.Error("#TableStorageWrapper #ExecuteQuery_Begin Error getting property", ex);
            }
        }

        #endregion ExecuteQueryAsync

    }
}
