/*
 * Reports the host name, process id and operating system type. Each value is computed on first
 * request through a static Lazy and then shared by every instance for the life of the process. The
 * platform probe tests Windows, then Linux, then OSX, and falls back to UNKNOWN.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Belnonia.Agent.Enums;

namespace Belnonia.Agent.Resolvers
{
    public class PlatformResolver : IPlatformResolver
    {
        /// <summary>
        /// Lazy's default mode is thread-safe, so concurrent first calls still run each factory
        /// only once.
        /// </summary>
        static readonly Lazy<PlatformType> Platform = new Lazy<PlatformType>(GetPlatformType);
        static readonly Lazy<string> HostName = new Lazy<string>(GetHostName);
        static readonly Lazy<int> ProcessId = new Lazy<int>(GetProcessId);

        public static string GetHostName()
        {
            return Environment.MachineName;
        }

        public string ResolveHostName()
        {
            return HostName.Value;
        }

        public int ResolveProcessId()
        {
            return ProcessId.Value;
        }

        public static int GetProcessId()
        {
            // The Process object is disposed right after its Id is read, releasing the handle it
            // holds.
            using (Process currentProcess = Process.GetCurrentProcess())
            {
                return currentProcess.Id;
            }
        }

        public PlatformType ResolvePlatformType()
        {
            return Platform.Value;
        }

        /// <summary>
        /// Each later check runs only when the earlier ones failed, so the first match wins. A
        /// platform matching none of them stays UNKNOWN, which DirectoryResolver rejects.
        /// </summary>
        private static PlatformType GetPlatformType()
        {
            PlatformType platformType = PlatformType.UNKNOWN;

            bool isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
            if (isWindows)
            {
                platformType = PlatformType.WINDOWS;
            }

            if (!isWindows)
            {
                bool isLinux = RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
                if (isLinux)
                {
                    platformType = PlatformType.LINUX;
                }

                if (!isLinux)
                {
                    bool isOsx = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
                    if (isOsx)
                    {
                        platformType = PlatformType.OSX;
                    }
                }
            }

            return platformType;
        }
    }
}
