/*
 * Hook for DocumentDB client calls. It starts a span and stores the database link as Info. When
 * the argument exposes a ServiceEndpoint, it also records that endpoint's Host as the host name.
 */
using Belnonia.Agent.Tracing;
using System;

namespace Belnonia.Agent.Wrappers.Microsoft
{
    public class DocumentDBWrapper : WrapperBase
    {
        public static void DocumentClientCommand(string className, string methodName, object arg, string databaseLink)
        {
            if (EnableDebugging)
                Logging.AgentLog.Debug("DocumentClientCommand - " + className + "." + methodName);

            var tracer = GenericSpanAdapter.BeginSpan(className, methodName);
            Props.Info.Set(tracer, databaseLink.ToString());

            if (arg != null)
            {
                //ServiceEndpoint is of type Uri
                object endpoint = ReflectionHelper.GetPropertyValueAsObject(arg, "ServiceEndpoint");
                // A null endpoint skips the host name; a null Host value is passed to HostName as
                // is.
                if (endpoint != null)
                {
                    string host = ReflectionHelper.GetPropertyValueAsString(endpoint, "Host");
                    Props.HostName.Set(tracer, host);
                }
            }
        }
    }
}
