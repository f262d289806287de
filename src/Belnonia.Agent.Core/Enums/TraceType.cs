/*
 * Kinds of trace: app, web app or async, numbered from zero.
 */
namespace Belnonia.Agent.Enums
{
    public enum TraceType
    {
        APP = 0,
        WEBAPP = 1,
        ASYNC = 2
    }
}
