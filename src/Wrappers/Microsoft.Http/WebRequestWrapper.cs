using Belnonia.Agent.Logging;
using Belnonia.Agent.Tracing;
using System;

namespace Belnonia.Agent.Wrappers.Microsoft.Http
{
    /// <seealso cref="Belnonia.Agent.Wrappers.WrapperBase" />
    public class WebRequestWrapper : WrapperBase
    {
        #region .NET Core
        /// <summary>
        /// Set once in the static constructor. Every hook below checks it first, so on .NET Core
        /// they all do nothing.
        /// </summary>
        static bool IS_DOTNET_CORE = false;

        static WebRequestWrapper()
        {
            var VERSION = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription;
            // Only a description containing ".NET Core" matches. Any other runtime text, including
            // newer ones named just ".NET", leaves the hooks active.
            if (VERSION.Contains(".NET Core"))
            {
                IS_DOTNET_CORE = true;
            }
        }

        #region LEGACY METHODS

        /// <summary>
        /// Closes the span opened at the beginning of a legacy method
        /// </summary>
        /// <param name="className"></param>
        /// <param name="methodName"></param>
        public static void LegacyMethods_End(string className, string methodName)
        {
            // Closes a span without finishing the trace. It has to pair with one of the Begin
            // hooks below, which open spans through CreateSpan.
            if (IS_DOTNET_CORE)
            {
                return;
            }

            BelnoniaTracer.CloseSpan(className, methodName);
        }

        #endregion LEGACY METHODS

        #region .NET Framework

        /// <summary>
        /// Generic method used to call at the beginning of the method
        /// </summary>
        /// <param name="className"></param>
        /// <param name="methodName"></param>
        /// <param name="arg"></param>
        public static void GetRequestStream_Begin(string className, string methodName, object arg)
        {      
            if (IS_DOTNET_CORE)
            {
                return;
            }

            if (EnableDebugging)
            {
                AgentLog.Debug("GetRequestStream_Begin - " + className + "." + methodName);
            }

            // arg is never read. This hook and the ones below are not wrapped in try/catch, so a
            // tracer exception reaches the web request call.
            BelnoniaTracer.CreateSpan(className, methodName);
        }

        /// <summary>
        /// Generic method used to call at the beginning of the method
        /// </summary>
        /// <param name="className"></param>
        /// <param name="methodName"></param>
        /// <param name="arg"></param>
        public static void BeginGetRequestStream_Begin(string className, string methodName, object arg)
        {
            if (IS_DOTNET_CORE)
            {
                return;
            }

            if (EnableDebugging)
            {
                AgentLog.Debug("BeginGetRequestStream_Begin - " + className + "." + methodName);
            }

            // Each Begin hook opens its own span, so nested calls such as GetResponse reaching
            // ProcessResponse give nested spans, each needing its own close.
            BelnoniaTracer.CreateSpan(className, methodName);
        }

        /// <param name="className"></param>
        /// <param name="methodName"></param>
        /// <param name="arg"></param>
        public static void GetResponse_Begin(string className, string methodName, object arg)
        {
            if (IS_DOTNET_CORE)
            {
                return;
            }

            if (EnableDebugging)
            {
                AgentLog.Debug("GetResponse_Begin - " + className + "." + methodName);
            }

            BelnoniaTracer.CreateSpan(className, methodName);
        }

        /// <summary>
        /// Generic method used to call at the beginning of the method
        /// </summary>
        /// <param name="className"></param>
        /// <param name="methodName"></param>
        /// <param name="arg"></param>
        public static void BeginGetResponse_Begin(string className, string methodName, object arg)
        {
            if (IS_DOTNET_CORE)
            {
                return;
            }

            if (EnableDebugging)
            {
                AgentLog.Debug("BeginGetResponse_Begin - " + className + "." + methodName);
            }

            BelnoniaTracer.CreateSpan(className, methodName);
        }

        /// <summary>
        /// Generic method used to call at the beginning of the method
        /// </summary>
        /// <param name="className"></param>
        /// <param name="methodName"></param>
        /// <param name="arg"></param>
        public static void ProcessResponse_Begin(string className, string methodName, object arg)
        {
            if (IS_DOTNET_CORE)
            {
                return;
            }

            if (EnableDebugging)
            {
                AgentLog.Debug("ProcessResponse_Begin - " + className + "." + methodName);
            }

            BelnoniaTracer.CreateSpan(className, methodName);
        }

        /// <summary>
        /// Generic method used to call at the beginning of the method
        /// </summary>
        /// <param name="className"></param>
        /// <param name="methodName"></param>
        /// <param name="arg"></param>
        public static void ReadStartNextRequest_Begin(string className, string methodName, object arg)
        {
            if (IS_DOTNET_CORE)
            {
                return;
            }

            if (EnableDebugging)
            {
                AgentLog.Debug("ReadStartNextRequest_Begin - " + className + "." + methodName);
            }

            BelnoniaTracer.CreateSpan(className, methodName);
        }

        /// <summary>
        /// Generic method used to call at the beginning of the method
        /// </summary>
        /// <param name="className"></param>
        /// <param name="methodName"></param>
        /// <param name="arg"></param>
        public static void ParseResponseData_Begin(string className, string methodName, object arg)
        {
            if (IS_DOTNET_CORE)
            {
                return;
            }

            if (EnableDebugging)
            {
                AgentLog.Debug("ParseResponseData_Begin - " + className + "." + methodName);
            }

            BelnoniaTracer.CreateSpan(className, methodName);
        }

        #endregion .NET Framework

        #endregion .NET Core

    }
}
