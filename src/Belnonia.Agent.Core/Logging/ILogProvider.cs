/*
 * Hands out Logger delegates by name, and opens nested or key-value logging contexts that are
 * returned as IDisposable handles.
 */
using System;

namespace Belnonia.Agent.Logging
{
    public interface ILogProvider
    {
        Logger GetLogger(string name);
        IDisposable OpenNestedContext(string message);
        IDisposable OpenMappedContext(string key, object value, bool destructure = false);
    }
}
