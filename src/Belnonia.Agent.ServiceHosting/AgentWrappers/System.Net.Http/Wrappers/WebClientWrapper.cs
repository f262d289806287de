/*
 * Opens a span through BelnoniaTracer when the hooked method starts; nothing in this class closes
 * it.
 */
using Belnonia.Agent.Tracing;

namespace Belnonia.Agent.Wrappers.Microsoft.Http
{
    public class WebClientWrapper : WrapperBase
    {
        public static void WebClientMethodStarted(string className, string methodName)
        {
            BelnoniaTracer.CreateSpan(className, methodName);
        }
    }
}
