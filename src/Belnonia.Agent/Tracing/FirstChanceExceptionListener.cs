/*
 * Stores each first-chance exception of the current app domain in the active trace context, so
 * exceptions are recorded when thrown even if the application later catches them. The static
 * constructor attaches the handler once, the first time the type is used.
 */
using System;
using System.Runtime.ExceptionServices;
using Belnonia.Agent.Configuration;
using Belnonia.Agent.Logging;
using Belnonia.Agent.Tracing.Contexts;
using Belnonia.Agent.Extensions;

namespace Belnonia.Agent.Tracing
{
    public sealed class FirstChanceExceptionListener
    {
        static FirstChanceExceptionListener()
        {
            AppDomain.CurrentDomain.FirstChanceException += CurrentDomain_FirstChanceException;
        }

        private static void CurrentDomain_FirstChanceException(object sender, FirstChanceExceptionEventArgs e)
        {
            if (AgentConfig.Settings?.EnableDebugging ?? false)
            {
                AgentLog.Debug("FirstChanceExceptionListener CurrentDomain_FirstChanceException " + e?.Exception?.Message);
            }

            // Taken before the context lookup, so the time spent on that lookup does not shift the
            // recorded moment.
            var created = DateTimeOffset.UtcNow.ToUnixTimeMillisecondsWithDecimals();

            ITraceContext context = CallContextManager.GetContext();
            // Nothing is stored when there is no current trace context or the event carries no
            // exception.
            if (context != null)
            {
                if (e?.Exception != null)
                {
                    if (AgentConfig.Settings?.EnableDebugging ?? false)
                    {
                        AgentLog.Debug("FirstChanceExceptionListener CurrentDomain_FirstChanceException - Storing Exception - " + e.Exception?.Message);
                    }

                    context.AddException(e.Exception, created);
                }
            }
        }
    }
}
