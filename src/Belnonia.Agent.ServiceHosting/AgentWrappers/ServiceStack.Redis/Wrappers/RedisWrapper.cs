/*
 * ServiceStack.Redis hooks that start a span for each command and record the client's Host
 * property as the host name. The second overload also records the string argument as Info. All
 * exceptions are swallowed inside each method, so a tracing failure does not reach the Redis call.
 */
using Belnonia.Agent.Reflection;
using Belnonia.Agent.Tracing;

namespace Belnonia.Agent.Wrappers.ServiceStack
{
    public class RedisWrapper : WrapperBase
    {
        public static void ExecuteCommand(string className, string methodName, object nativeClient)
        {
            try
            {
                if (EnableDebugging)
                    Logging.AgentLog.Debug("ExecuteCommand - " + className + "." + methodName);

                var tracerSpan = GenericSpanAdapter.BeginSpan(className, methodName);

                if (nativeClient != null)
                {
                    // Host is read by reflection from the native client object rather than through
                    // a typed reference.
                    string host = ReflectionHelper.GetPropertyValueAsString(nativeClient, "Host");
                    Props.HostName.Set(tracerSpan, host.ToString());
                }
            }
            catch
            {
                //Isolate failures
            }
        }

        public static void ExecuteCommand(string className, string methodName, object nativeClient, string arg)
        {
            try
            {
                if (EnableDebugging)
                    Logging.AgentLog.Debug("ExecuteCommand - " + className + "." + methodName);

                var tracerSpan = GenericSpanAdapter.BeginSpan(className, methodName);

                // Info is set before the host is read, so a failure while reading Host still
                // leaves the argument recorded.
                if (arg != null)
                {
                    Props.Info.Set(tracerSpan, arg.ToString());
                }

                if (nativeClient != null)
                {
                    string host = ReflectionHelper.GetPropertyValueAsString(nativeClient, "Host");
                    Props.HostName.Set(tracerSpan, host.ToString());
                }
            }
            catch
            {
            }
        }
    }
}
