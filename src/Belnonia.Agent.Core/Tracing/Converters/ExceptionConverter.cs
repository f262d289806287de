/*
 * Converts an exception into a trace exception: Exception and Message both hold "type full name:
 * message", the stack trace string becomes one frame per line, and CaughtBy names the declaring
 * type and method of TargetSite when known.
 */
using System;
using System.Collections.Generic;

namespace Belnonia.Agent.Tracing.Converters
{
    public class ExceptionConverter : IExceptionConverter
    {
        public ITraceException Convert(Exception ex, decimal timestamp)
        {
            if (ex == null)
            {
                throw new ArgumentNullException(nameof(ex));
            }

            var strippedException = ex.GetType().FullName + ": " + ex.Message;

            var frames = new List<ITraceExceptionFrame>();
            // A missing or blank stack trace leaves the frame list empty rather than reaching the
            // throwing check in ConvertStackTraceToFrameList.
            if (!string.IsNullOrWhiteSpace(ex.StackTrace))
            {
                var stackFrames = ConvertStackTraceToFrameList(ex.StackTrace);
                if (stackFrames.Count > 0)
                {
                    frames.AddRange(stackFrames);
                }
            }
            var traceException = new TraceException()
                              {
                                  Exception = strippedException, Frames = frames, Message = strippedException, Timestamp = timestamp
                              };

            if (ex.TargetSite?.DeclaringType != null)
            {
                traceException.CaughtBy = ex.TargetSite.DeclaringType.FullName + "." + ex.TargetSite.Name;
            }

            return traceException;
        }

        public List<ITraceExceptionFrame> ConvertStackTraceToFrameList(string stackTrace)
        {
            if (string.IsNullOrWhiteSpace(stackTrace))
            {
                throw new ArgumentNullException(nameof(stackTrace));
            }

            var frames = new List<ITraceExceptionFrame>();

            // Split on '\n' only; Trim then removes a trailing '\r' and indentation. Blank lines
            // still produce frames with an empty Method.
            var traceFrames = stackTrace.Split('\n');
            foreach (var traceFrame in traceFrames)
            {
                var clean = traceFrame.Trim();
                var startIndex = clean.IndexOf("at ", StringComparison.OrdinalIgnoreCase) >= 0 ? clean.IndexOf("at ", StringComparison.OrdinalIgnoreCase) + 3 : 0;
                if (startIndex > 0)
                {
                    clean = clean.Substring(startIndex);
                }

                var frame = new TraceExceptionFrame
                {
                    Method = clean
                };
                frames.Add(frame);
            }
            return frames;
        }
    }
}
