/*
 * Shared string constants: a signing public key held as a hex string, the name of a timestamp key,
 * and labels for source types in title case and upper case.
 */
namespace Belnonia.Agent.Constants
{
    public class StringConstants
    {
        public const string BelnoniaAgentSigningPublicKey = "0024000004800000940000000602000000240000525341310004000001000100c548d5c6798ce2321c1e77f34bd4f11bcee08c5adb39594c46d9f1ec671de525b9d2decc4bcb502040d1d2edc4c1aee1334c223c01bdb9b654aca93fcdf7f66b162b46a9726c4c8b25a6d55e6bf734f594d173158fb1eb78a5e0a4f792d9e2416600e2b9e94d0f422bb9f97ddb0b87133b63c0e9d0dbdd91d2e7c97e9116a6a8";
        public const string BelnoniaTimestampKey = "Belnonia-Timestamp";
        public const string AspNetCoreSourceTypeTitleCase = "AspNetCore";
        public const string DotNetCoreSourceTypeTitleCase = "DotNetCore";
        /// <summary>
        /// Same spelling as the DOTNETCORE member of TraceSourceType.
        /// </summary>
        public const string DotNetCoreSourceTypeUpperCase = "DOTNETCORE";
    }
}
