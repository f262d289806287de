/*
 * Returns the current UTC time, using the Windows precise system-time call when it is available
 * and DateTime.UtcNow otherwise. The static constructor probes the native call once. If loading or
 * calling it throws, for example where Kernel32.dll does not exist, IsPrecise stays false and
 * every read uses the managed clock.
 */
using System;
using System.Runtime.InteropServices;

namespace Belnonia.Agent.Time
{
    public static class HighPrecisionTime
    {
        //See https://msdn.microsoft.com/en-us/library/windows/desktop/hh706895(v=vs.85).aspx
        [DllImport("Kernel32.dll", CallingConvention = CallingConvention.Winapi)]
        private static extern void GetSystemTimePreciseAsFileTime(out long filetime);

        static HighPrecisionTime()
        {
            try
            {
                long l;
                GetSystemTimePreciseAsFileTime(out l);
                // Reaching this line proves the entry point loads and runs, so later reads call it
                // without a guard.
                IsPrecise = true;

            }
            catch
            {
                IsPrecise = false;
            }
        }

        public static bool IsPrecise { get; }

        /// <summary>
        /// On windows it will be a much better resolution, at minimum it will be around 500 nanoseconds
        /// </summary>
        public static DateTime UtcNow
        {
            get
            {
                if (IsPrecise)
                {
                    long r;

                    GetSystemTimePreciseAsFileTime(out r);

                    // The native value counts 100-nanosecond intervals since 1601 UTC, which is
                    // the FILETIME form that FromFileTimeUtc converts directly.
                    return DateTime.FromFileTimeUtc(r);
                }
                
                return DateTime.UtcNow;
            }
        }
    }
}
