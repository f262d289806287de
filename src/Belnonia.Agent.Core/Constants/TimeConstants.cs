/*
 * Tick conversions: one tick is 100 nanoseconds, and the Unix epoch expressed in DateTime ticks.
 */
namespace Belnonia.Agent.Constants
{
    public static class TimeConstants
    {
        public const long NanoSecondsPerTick = 100;

        public const long UnixEpochInTicks = 621355968000000000;
    }
}
