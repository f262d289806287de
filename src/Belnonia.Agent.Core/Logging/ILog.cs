/*
 * Internal logging contract that takes the message as a function, so its text can be built lazily.
 */
namespace Belnonia.Agent.Logging
{
    using System;

    internal interface ILog
    {
        bool Log(LogLevel logLevel, Func<string> messageFunc, Exception exception = null,
            params object[] formatParameters);
    }
}
