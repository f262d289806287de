/*
 * Span categories with explicit codes; GENERIC sits apart at 999.
 */
namespace Belnonia.Agent.Enums
{
    public enum SpanCategory
    {
        UNKNOWN = 0,
        HTTP = 1,
        DB = 2,
        CACHE = 3,
        GENERIC = 999
    }
}
