/*
 * Turns an exception and its timestamp into a trace exception, and splits stack trace text into a
 * list of frames.
 */
using System;
using System.Collections.Generic;

namespace Belnonia.Agent.Tracing.Converters
{
    public interface IExceptionConverter
    {
        ITraceException Convert(Exception ex, decimal timestamp);

        List<ITraceExceptionFrame> ConvertStackTraceToFrameList(string stackTrace);
    }
}
