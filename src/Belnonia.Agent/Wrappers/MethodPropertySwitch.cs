/*
 * Looks up per-method tracing settings in a fixed, case-insensitive table keyed by the full
 * "Namespace.Class.Method" name and applies them. GetPrimaryMethod returns the name an entry says
 * the call should be reported under. SetProperties copies an entry's category and component labels
 * onto a span through the Props setters, and calls SetIgnored on it when the entry is flagged.
 * Both methods build the key the same way, and the table is only read after it is built, so the
 * lookup results are fixed for the life of the process.
 */
using Belnonia.Agent.Tracing;
using System;
using System.Collections.Generic;

namespace Belnonia.Agent.Wrappers
{
    internal partial class MethodPropertySwitch
    {
        /// <summary>
        /// Settings for one method. A null string field means the label is not set, and IsIgnored
        /// defaults to false, so an entry fills in only what differs.
        /// </summary>
        class MethodProps
        {
            public string Category;
            public string SubCategory;
            public string ComponentCategory;
            public string ComponentDetail;
            /// <summary>
            /// Alternative method name returned by GetPrimaryMethod; only the
            /// HttpClient.GetStringAsyncCore entry sets it.
            /// </summary>
            public string PrimaryMethod;
            /// <summary>
            /// When true, SetProperties calls SetIgnored on the span, whether or not any labels are
            /// set.
            /// </summary>
            public bool IsIgnored;
        }

        /// <summary>
        /// Uses the collection initializer, which calls Add for each entry, so a duplicate key
        /// (even one that differs only in case) would throw while the type is initialized.
        /// OrdinalIgnoreCase lets "npgsql.npgsqlcommand.prepare" match the Npgsql entry.
        /// </summary>
        static Dictionary<string, MethodProps> _Methods = new Dictionary<string, MethodProps>(StringComparer.OrdinalIgnoreCase)
        {
            { "Npgsql.NpgsqlCommand.Prepare", new MethodProps { Category = "Database", SubCategory = "SQL", ComponentCategory = "PostgreSql", ComponentDetail = "PostgreSql Query", IsIgnored = true } },
            { "Npgsql.NpgsqlCommand.PrepareAsync", new MethodProps { Category = "Database", SubCategory = "SQL", ComponentCategory = "PostgreSql", ComponentDetail = "PostgreSql Query", IsIgnored = true } },
            { "Npgsql.NpgsqlCommand.ExecuteNonQuery", new MethodProps { Category = "Database", SubCategory = "SQL", ComponentCategory = "PostgreSql", ComponentDetail = "PostgreSql Query", IsIgnored = true } },
            { "Npgsql.NpgsqlCommand.ExecuteNonQueryAsync", new MethodProps { Category = "Database", SubCategory = "SQL", ComponentCategory = "PostgreSql", ComponentDetail = "PostgreSql Query", IsIgnored = true } },
            { "Npgsql.NpgsqlCommand.ExecuteReader", new MethodProps { Category = "Database", SubCategory = "SQL", ComponentCategory = "PostgreSql", ComponentDetail = "PostgreSql Query", IsIgnored = true } },
            { "Npgsql.NpgsqlCommand.ExecuteReaderAsync", new MethodProps { Category = "Database", SubCategory = "SQL", ComponentCategory = "PostgreSql", ComponentDetail = "PostgreSql Query", IsIgnored = true } },
            { "Npgsql.NpgsqlCommand.ExecuteScalar", new MethodProps { Category = "Database", SubCategory = "SQL", ComponentCategory = "PostgreSql", ComponentDetail = "PostgreSql Query", IsIgnored = true } },
            { "Npgsql.NpgsqlCommand.ExecuteScalarAsync", new MethodProps { Category = "Database", SubCategory = "SQL", ComponentCategory = "PostgreSql", ComponentDetail = "PostgreSql Query", IsIgnored = true } },

            { "MySql.Data.MySqlClient.MySqlCommand.Prepare", new MethodProps { Category = "Database", SubCategory = "SQL", ComponentCategory = "MySql", ComponentDetail = "MySql Query", IsIgnored = true } },
            { "MySql.Data.MySqlClient.MySqlCommand.PrepareAsync", new MethodProps { Category = "Database", SubCategory = "SQL", ComponentCategory = "MySql", ComponentDetail = "MySql Query", IsIgnored = true } },
            { "MySql.Data.MySqlClient.MySqlCommand.ExecuteNonQuery", new MethodProps { Category = "Database", SubCategory = "SQL", ComponentCategory = "MySql", ComponentDetail = "MySql Query", IsIgnored = true } },
            { "MySql.Data.MySqlClient.MySqlCommand.ExecuteNonQueryAsync", new MethodProps { Category = "Database", SubCategory = "SQL", ComponentCategory = "MySql", ComponentDetail = "MySql Query", IsIgnored = true } },
            { "MySql.Data.MySqlClient.MySqlCommand.ExecuteReader", new MethodProps { Category = "Database", SubCategory = "SQL", ComponentCategory = "MySql", ComponentDetail = "MySql Query", IsIgnored = true } },
            { "MySql.Data.MySqlClient.MySqlCommand.ExecuteReaderAsync", new MethodProps { Category = "Database", SubCategory = "SQL", ComponentCategory = "MySql", ComponentDetail = "MySql Query", IsIgnored = true } },
            { "MySql.Data.MySqlClient.MySqlCommand.ExecuteScalar", new MethodProps { Category = "Database", SubCategory = "SQL", ComponentCategory = "MySql", ComponentDetail = "MySql Query", IsIgnored = true } },
            { "MySql.Data.MySqlClient.MySqlCommand.ExecuteScalarAsync", new MethodProps { Category = "Database", SubCategory = "SQL", ComponentCategory = "MySql", ComponentDetail = "MySql Query", IsIgnored = true } },

            { "System.Net.Security.SslStream.BeginAuthenticateAsClient", new MethodProps { Category = "Connectivity", SubCategory = "SSL", ComponentCategory = "SSL", ComponentDetail = "SSL - Client connection", IsIgnored = true } },
            { "System.Net.Security.SslStream.AuthenticateAsClient", new MethodProps { Category = "Connectivity", SubCategory = "SSL", ComponentCategory = "SSL", ComponentDetail = "SSL - Client connection", IsIgnored = true } },

            { "System.Net.Security.SslStream.BeginAuthenticateAsServer", new MethodProps { Category = "Connectivity", SubCategory = "SSL", ComponentCategory = "SSL", ComponentDetail = "SSL - Server connection", IsIgnored = true } },
            { "System.Net.Security.SslStream.AuthenticateAsServer", new MethodProps { Category = "Connectivity", SubCategory = "SSL", ComponentCategory = "SSL", ComponentDetail = "SSL - Server connection", IsIgnored = true } },

            { "Esp.SqlCache.CachedDbOperator.SqlCacheDataReaderImpl.Read", new MethodProps { IsIgnored = true } },
            { "Esp.SqlCache.CachedDbOperator.SqlCacheDataReaderImpl.NextResult", new MethodProps { IsIgnored = true } },
            { "Esp.SqlCache.CachedDbOperator.SqlCacheDataReaderImpl.ExecSqlCacheQuery", new MethodProps { IsIgnored = true } },
            { "Esp.SqlCache.CachedDbOperator.SqlCacheDataReaderImpl.ExecNonQuery", new MethodProps { IsIgnored = true } },
            { "Esp.SqlCache.CachedDbOperator.SqlCacheDataReaderImpl.IntExecSqlCacheQuery", new MethodProps { IsIgnored = true } },

            { "System.Net.Http.HttpClient.GetStringAsyncCore", new MethodProps { PrimaryMethod = "System.Net.Http.HttpClient.GetStringAsync" } },
        };


        /// <summary>
        /// Returns null both when no entry matches and when the matching entry has no
        /// PrimaryMethod, so callers cannot tell those cases apart. For example,
        /// ("System.Net.Http.HttpClient", "GetStringAsyncCore") gives
        /// "System.Net.Http.HttpClient.GetStringAsync", while ("Npgsql.NpgsqlCommand", "Prepare")
        /// gives null.
        /// </summary>
        public static string GetPrimaryMethod(string className, string methodName)
        {
            // className must be the namespace-qualified type name, because the key is exactly
            // className, a dot and methodName. A null className concatenates as an empty string,
            // producing ".Method", which matches no entry.
            string call = className + "." + methodName;

            if (_Methods.TryGetValue(call, out MethodProps props))
            {
                return props.PrimaryMethod;
            }

            return null;
        }


        /// <summary>
        /// Does nothing when the key is not in the table. Each label is written only when it is
        /// non-empty, so existing span values are not overwritten with blanks.
        /// </summary>
        public static void SetProperties(string className, string methodName, ISpan span)
        {
            string call = className + "." + methodName;

            if (_Methods.TryGetValue(call, out MethodProps props))
            {
                if (!string.IsNullOrEmpty(props.Category))
                {
                    Props.Category.Set(span, props.Category);

                    // SubCategory is nested under Category: an entry that sets SubCategory without
                    // Category leaves both unset on the span.
                    if (!string.IsNullOrEmpty(props.SubCategory))
                    {
                        Props.SubCategory.Set(span, props.SubCategory);
                    }
                }

                if (!string.IsNullOrEmpty(props.ComponentCategory))
                {
                    Props.ComponentCategory.Set(span, props.ComponentCategory);
                    // ComponentDetail follows the same nesting rule: it is written only when
                    // ComponentCategory is also present.
                    if (!string.IsNullOrEmpty(props.ComponentDetail))
                    {
                        Props.ComponentDetail.Set(span, props.ComponentDetail);
                    }
                }

                // Checked separately from the label blocks, so entries such as the Esp.SqlCache
                // ones, which set only IsIgnored, still reach SetIgnored while leaving every label
                // untouched.
                if (props.IsIgnored)
                {
                    span.SetIgnored();
                }
            }
        }
    }
}
