/*
 * Instruments MongoDB driver collection calls and command execution by opening a span and
 * recording the server as a host:port string found by reflection, with "Unknown host" as the
 * default. When the new span sits directly under an outer MongoDB collection span, the host is
 * written to the span that FindParentSpan returns for that parent, and the new span is marked
 * ignored. Reflection failures are logged as errors and are not rethrown.
 */
using System;
using Belnonia.Agent.Logging;
using Belnonia.Agent.Tracing;

namespace Belnonia.Agent.Wrappers
{
    public class MongoDBWrapper : WrapperBase
    {

        /// <summary>
        /// Instruments a MongoDB collection method.
        /// </summary>
        /// <param name="className">Class name.</param>
        /// <param name="methodName">Method name.</param>
        /// <param name="arg">Arg.</param>
        public static void CollectionMethod(string className, string methodName, object arg)
        {
            try
            {
                if (WrapperBase.EnableDebugging)
                {
                    AgentLog.Debug("MongoDBWrapper.CollectionMethod - " + className + "." + methodName);
                }

                ISpan span = GenericSpanAdapter.BeginSpan(className, methodName);

                // When arg is non-null and no exception occurs, a host value is always recorded;
                // this default is used when the reflection chain below cannot reach a server
                // object.
                string hostName = "Unknown host";

                if (arg != null)
                {
                    // When present, the collection's full namespace name becomes the span's Info
                    // property.
                    object collectionNamespaceObj = ReflectionHelper.GetPropertyValueAsObject(arg, "CollectionNamespace");
                    if (collectionNamespaceObj != null)
                    {
                        string collectionName = ReflectionHelper.GetPropertyValueAsString(collectionNamespaceObj, "FullName");

                        Props.Info.Set(span, collectionName);
                    }

                    // get the host name
                    object databaseObj = ReflectionHelper.GetPropertyValueAsObject(arg, "Database");

                    // The host is reached through Database, Client, Settings and Server; if any
                    // link is null, the default "Unknown host" is kept.
                    if (databaseObj != null)
                    {
                        object clientObj = ReflectionHelper.GetPropertyValueAsObject(databaseObj, "Client");

                        if (clientObj != null)
                        {
                            object settingsObj = ReflectionHelper.GetPropertyValueAsObject(clientObj, "Settings");

                            if (settingsObj != null)
                            {
                                object serverObj = ReflectionHelper.GetPropertyValueAsObject(settingsObj, "Server");

                                if (serverObj != null)
                                {
                                    hostName = ReflectionHelper.GetPropertyValueAsString(serverObj, "Host");
                                    // Example: Host "db1" and Port 27017 give "db1:27017".
                                    hostName += ":" + ReflectionHelper.GetPropertyValueAsString(serverObj, "Port");
                                }
                            }
                        }
                    }

                    // The parent's Call must start with the generic MongoCollectionBase type
                    // prefix. In that case the host goes to the span found from the parent, and
                    // this span is ignored.
                    if (span.Parent != null && span.Parent.Call.StartsWith("MongoDB.Driver.MongoCollectionBase`1."))
                    {
                        ISpan parentSpan = FindParentSpan(span.Parent);
                        Props.HostName.Set(parentSpan, hostName);
                        span.SetIgnored();
                    }
                    else
                    {
                        Props.HostName.Set(span, hostName);
                    }
                }
            }
            catch (Exception e)
            {
                AgentLog.Error("#MongoDBWrapper #CollectionMethod Error getting property", e);
            }
        }


        /// <summary>
        /// Instruments a MongoDB command execution.
        /// </summary>
        /// <param name="className">Class name.</param>
        /// <param name="methodName">Method name.</param>
        /// <param name="arg2">Arg2.</param>
        public static void ExecuteCommand(string className, string methodName, object arg, object arg2)
        {
            try
            {
                if (WrapperBase.EnableDebugging)
                {
                    AgentLog.Debug("MongoDBWrapper.ExecuteCommand - " + className + "." + methodName);
                }

                ISpan span = GenericSpanAdapter.BeginSpan(className, methodName);
               

                // Without arg2, the span stays open with no host recorded.
                if (arg2 != null)
                {
                    string hostName = "Unknown host";

                    // Here the host comes from the server's EndPoint rather than from the client
                    // settings; with no Server or EndPoint, the default text is kept.
                    object serverObj = ReflectionHelper.GetPropertyValueAsObject(arg2, "Server");

                    if (serverObj != null)
                    {
                        object endPointObj = ReflectionHelper.GetPropertyValueAsObject(serverObj, "EndPoint");

                        if (endPointObj != null)
                        {
                            string host = ReflectionHelper.GetPropertyValueAsString(endPointObj, "Host");
                            string port = ReflectionHelper.GetPropertyValueAsString(endPointObj, "Port");

                            hostName = host + ":" + port;
                        }
                    }


                    // Unlike CollectionMethod, this checks for the MongoCollectionImpl generic
                    // type prefix, so commands issued under that parent report their host on it
                    // and are themselves ignored.
                    if (span.Parent != null && span.Parent.Call.StartsWith("MongoDB.Driver.MongoCollectionImpl`1."))
                    {
                        ISpan parentSpan = FindParentSpan(span.Parent);
                        Props.HostName.Set(parentSpan, hostName);
                        span.SetIgnored();
                    }
                    else
                    {
                        Props.HostName.Set(span, hostName);
                    }

                }

                
            }
            catch (Exception e)
            {
                AgentLog.Error("#MongoDBWrapper #ExecuteCommand Error getting property", e);
            }
        }
    }
}
