/*
 * Hooks for StackExchange.Redis calls that start a tracing span for each intercepted method and
 * attach call details to it. TryWrite opens a span and marks it ignored. When the object has an
 * EndPoint and the immediate parent span's call starts with StackExchange.Redis.RedisDatabase, it
 * copies that endpoint's host onto a parent span. The ExecuteCommand overloads open a span, and
 * when a key is given they record its text as Info. Each method swallows all exceptions inside its
 * try block.
 */
using System;
using Belnonia.Agent.Tracing;

namespace Belnonia.Agent.Wrappers
{
    public class StackExchangeRedisWrapper : WrapperBase
    {
        public static void TryWrite(string className, string methodName, object obj)
        {
            try
            {
                if (EnableDebugging)
                    Logging.AgentLog.Debug("TryWrite - " + className + "." + methodName);

                var tracer = GenericSpanAdapter.BeginSpan(className, methodName);
                tracer.SetIgnored();

                if (obj != null)
                {
                    object endpoint = ReflectionHelper.GetPropertyValueAsObject(obj, "EndPoint");
                    string host = ReflectionHelper.GetPropertyValueAsString(endpoint, "Host");

                    if (tracer.Parent != null && 
                        tracer.Parent.Call.StartsWith("StackExchange.Redis.RedisDatabase"))
                    {
                        // The host goes on the outermost span in an unbroken run of parents with
                        // the same call name as the immediate parent. Nested calls of one
                        // RedisDatabase method therefore carry the host once, on the outermost of
                        // them.
                        Tracing.Props.HostName.Set(FindParentSpan(tracer.Parent), host);
                    }
                }
            }
            catch { }
        }

        public static void ExecuteCommand(string className, string methodName, object nativeClient)
        {
            try
            {
                if (EnableDebugging)
                    Logging.AgentLog.Debug("ExecuteCommand - " + className + "." + methodName);

                var tracer = GenericSpanAdapter.BeginSpan(className, methodName);
            }
            catch { }
        }

        public static void ExecuteCommand(string className, string methodName, object nativeClient, object redisKey)
        {
            try
            {
                if (EnableDebugging)
                    Logging.AgentLog.Debug("ExecuteCommand - " + className + "." + methodName);

                var tracer = GenericSpanAdapter.BeginSpan(className, methodName);

                if (redisKey != null)
                {
                    // The key's ToString text is stored as is; a null key leaves Info unset.
                    Tracing.Props.Info.Set(tracer, redisKey.ToString());
                }
            }
            catch { }
        }
    }
}
