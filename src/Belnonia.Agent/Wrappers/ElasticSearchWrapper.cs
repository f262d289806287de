/*
 * Starts a span for an Elasticsearch client call and tags it with the ElasticSearch category. It
 * then reads the client's connection settings by reflection to record the first pool node's URI
 * and the default index. Any exception during this lookup is logged as an error and does not reach
 * the instrumented call.
 */
using System;
using System.Collections;
using Belnonia.Agent.Logging;
using Belnonia.Agent.Tracing;

namespace Belnonia.Agent.Wrappers
{
    public class ElasticSearchWrapper : WrapperBase
    {
        public static void ElasticClientCommand(string className, string methodName, object arg)
        {
            try
            {
                if (WrapperBase.EnableDebugging)
                {
                    AgentLog.Debug("ElasticsearchWrapper.ElasticClientCommand - " + className + "." + methodName);
                }

                ISpan span = GenericSpanAdapter.BeginSpan(className, methodName);
               
                Props.Category.Set(span, "ElasticSearch");

                if (arg != null)
                {
                    // Each level is read by reflection, so each step checks for null and stops
                    // going deeper when a level is missing; the span keeps only its category in
                    // that case.
                    object connectionSettings = ReflectionHelper.GetPropertyValueAsObject(arg, "ConnectionSettings");


                    if (connectionSettings != null)
                    {

                        object connectionPoolObj = ReflectionHelper.GetPropertyValueAsObject(connectionSettings, "Elasticsearch.Net.IConnectionConfigurationValues.ConnectionPool");
                        
                        if (connectionPoolObj != null)
                        {
                            object nodes = ReflectionHelper.GetPropertyValueAsObject(connectionPoolObj, "Nodes");

                            if (nodes != null && (nodes is IEnumerable))
                            {
                                // Only the first node of the pool is recorded as the span's URI.
                                object node = ((IList) nodes)[0];

                                string uri = ReflectionHelper.GetPropertyValueAsString(node, "Uri");

                                Props.Uri.Set(span, uri);

                            }
                        }

                        // The default index is read even when no connection pool was found, and it
                        // is stored under the HostName property.
                        string defaultIndex = ReflectionHelper.GetPropertyValueAsString(connectionSettings, "Nest.IConnectionSettingsValues.DefaultIndex");

                        Props.HostName.Set(span, defaultIndex);

                    }
                }
            }
            catch (Exception e)
            {
                AgentLog.Error("#ElasticSearchWrapper #ExecuteCommand Error getting property", e);
            }
        }
    }
}
