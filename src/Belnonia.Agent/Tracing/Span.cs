using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Belnonia.Agent.Logging;

namespace Belnonia.Agent.Tracing
{
    /// <summary>
    /// Parent, Children, exceptions and the status flags are not data members. Only the timing
    /// fields, Call and IsClosed are serialized.
    /// </summary>
    [DataContract]
    public class Span : AbstractPropertyContainer, ISpan
    {
        [DataMember]
        public decimal StartTime { get; private set; }

        [DataMember]
        public decimal EndTime { get; private set; }

        [DataMember]
        public decimal? EndSpanTime { get; private set; }

        [DataMember]
        public string Call { get; set; }

        [DataMember]
        public bool IsClosed { get; private set; }

        public ISpan Parent { get; set; }

        public List<ISpan> Children { get; set; }

        public bool IsIgnored { get; private set; }

        public bool IsProcessed { get; private set; }

        public List<ITraceException> Exceptions { get; set; }

        /// <summary>
        /// Leaves Call unset. The other constructor rejects a blank call name.
        /// </summary>
        public Span() { }

        public Span(string call)
        {
            if (string.IsNullOrWhiteSpace(call))
            {
                throw new ArgumentNullException("call");
            }

            this.Call = call;
            this.Children = null;
            this.Exceptions = null;
        }

        /// <summary>
        /// Marks the span as ignored
        /// </summary>
        public void SetIgnored()
        {
            // Sets both the flag and the IGNORED prop, so readers of either see the span as
            // ignored.
            IsIgnored = true;
            Props.Ignored.Set(this, true);
        }

        /// <summary>
        /// Marks the span as processed. Processing involves ignoring span groups and combining similar ones
        /// </summary>
        public void SetProcessed()
        {
            this.IsProcessed = true;
        }

        /// <summary>
        /// Set the start time of the span
        /// </summary>
        /// <param name="time"></param>
        public void SetStartTime(decimal time)
        {
            this.StartTime = time;
        }

        /// <summary>
        /// Set the end time of the span
        /// </summary>
        /// <param name="time"></param>
        public void SetEndTime(decimal time)
        {
            this.EndTime = time;
        }

        /// <summary>
        /// Marks a span as closed
        /// </summary>
        /// <param name="endTime">The end time of the span</param>
        public void Close(decimal endTime)
        {
            if (!this.IsClosed)
            {
                this.IsClosed = true;
                this.EndTime = endTime;

                if (EnableDebugging)
                {
                    AgentLog.Debug("Span:Close closed for " + this.Call);
                }
            }
            else if (EnableDebugging)
            {
                AgentLog.Debug("Span:Close already closed for " + this.Call);
            }
        }

        public override string ToString()
        {
            return Call;
        }
    }
}
