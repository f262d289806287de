namespace Belnonia.Agent
{
	public static class TimeConstants
	{
		public const long NanoSecondsPerTick = 100; // 100 nanoseconds per tick
		/// <summary>
		/// Subtract from DateTime.Ticks, then multiply by NanoSecondsPerTick for Unix nanoseconds.
		/// </summary>
		public const long UnixEpochInTicks = 621355968000000000; // ticks at unix epoch
	}
}
