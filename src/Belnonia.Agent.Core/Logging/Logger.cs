/*
 * Delegate with the same signature as ILog.Log, so any matching method can act as a logger.
 */
namespace Belnonia.Agent.Logging
{
    using System;

    public delegate bool Logger(LogLevel logLevel, Func<string> messageFunc, Exception exception = null, params object[] formatParameters);
}
