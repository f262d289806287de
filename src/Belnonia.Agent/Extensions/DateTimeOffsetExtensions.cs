using System;

namespace Belnonia.Agent.Extensions
{
    public static class DateTimeOffsetExtensions
    {
        /// <summary>
        /// Milliseconds since the Unix epoch, keeping the sub-millisecond part as decimals.
        /// </summary>
        public static decimal ToUnixTimeMillisecondsWithDecimals(this DateTimeOffset dateTimeOffset)
        {
            return (decimal)(dateTimeOffset.UtcTicks - TimeConstants.UnixEpochInTicks) / TimeSpan.TicksPerMillisecond;
        }
    }
}
