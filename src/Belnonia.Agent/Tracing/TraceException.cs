/*
 * Records one caught exception in a trace: the catching method, type name, message, time and
 * frames. Its hash code combines all of these.
 */
using System.Collections.Generic;

namespace Belnonia.Agent.Tracing
{
    public class TraceException : ITraceException
    {
        public List<ITraceExceptionFrame> Frames { get; set; }
        public string CaughtBy { get; set; }
        public string Exception { get; set; }
        public string Message { get; set; }
        public decimal Timestamp { get; set; }

        public TraceException() { }

        public override int GetHashCode()
        {
            var hashCode = 17;

            hashCode = hashCode * 23 + (CaughtBy?.GetHashCode() ?? 0);
            hashCode = hashCode * 23 + (Exception?.GetHashCode() ?? 0);
            hashCode = hashCode * 23 + (Message?.GetHashCode() ?? 0);
            hashCode = hashCode * 23 + Timestamp.GetHashCode();

            // Frames are folded in list order, so the same frames in a different order generally
            // give a different hash.
            foreach(var frame in Frames)
            {
                hashCode = hashCode * 23 + (frame?.GetHashCode() ?? 0);
            }

            return hashCode;
        }

    }
}
