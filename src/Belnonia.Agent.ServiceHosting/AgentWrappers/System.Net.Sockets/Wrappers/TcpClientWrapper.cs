/*
 * Hooks for the TcpClient.Connect overloads that start a span and record the connection target as
 * Info. The handler is chosen by argument type: a host name string, one or many IP addresses, or
 * an IP endpoint. An argument that is null or of any other type still gets a span but no Info.
 */
using Belnonia.Agent.Tracing;
using System;

namespace Belnonia.Agent.Wrappers.Microsoft
{
    //
    // For reference, this would be the preferred method to create a new span
    //  - GenericSpanAdapter.BeginSpan(className, methodName);
    //

    public class TcpClientWrapper : WrapperBase
    {
        //
        //  - TcpClient.Connect(string hostname, int port)             --> Info: hostname
        //

        public static void TcpClient_Connect_ArgString(string className, string methodName, object arg)
        {
            if (EnableDebugging)
                Logging.AgentLog.Debug("TcpClient_Connect_ArgString - " + className + "." + methodName);

            var tracer = GenericSpanAdapter.BeginSpan(className, methodName);

            // The is check is false for null, so a null host name leaves Info unset.
            if (arg is string)
            {
                Props.Info.Set(tracer, arg.ToString());
            }
        }



        //
        //  - TcpClient.Connect(System.Net.IPAddress address, int port) --> Info: system.net.ipaddress
        //  - TcpClient.Connect(System.Net.IPAddress[] ipAddresses, int port)
        //

        public static void TcpClient_Connect_ArgIP(string className, string methodName, object arg)
        {
            if (EnableDebugging)
                Logging.AgentLog.Debug("TcpClient_Connect_ArgIP - " + className + "." + methodName);

            var tracer = GenericSpanAdapter.BeginSpan(className, methodName);

            if (arg is System.Net.IPAddress)
            {
                Props.Info.Set(tracer, arg.ToString());
            }
            else if (arg is System.Net.IPAddress[])
            {
                System.Net.IPAddress[] addresses = (System.Net.IPAddress[])arg;

                // Example: with two addresses A and B, the buffer becomes "A, B, " and TrimEnd
                // strips the trailing comma and space to give "A, B". Null entries are skipped,
                // and an empty array gives an empty Info.
                string buffer = "";
                foreach (System.Net.IPAddress addr in addresses)
                {
                    if (addr != null)
                    {
                        buffer += addr.ToString() + ", ";
                    }
                }

                Props.Info.Set(tracer, buffer.TrimEnd(',', ' '));
            }
        }

        //
        // - TcpClient.Connect(System.Net.IPEndPoint remoteEP)        --> Info: system.net.ipEndpoint
        //

        public static void TcpClient_Connect_ArgIPE(string className, string methodName, object arg)
        {
            if (EnableDebugging)
                Logging.AgentLog.Debug("TcpClient_Connect_ArgIPE - " + className + "." + methodName);

            var tracer = GenericSpanAdapter.BeginSpan(className, methodName);

            if (arg is System.Net.IPEndPoint)
            {
                // IPEndPoint.ToString includes both the address and the port.
                Props.Info.Set(tracer, arg.ToString());
            }
        }
    }
}
