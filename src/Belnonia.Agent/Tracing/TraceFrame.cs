/*
 * A trace node that serializes through DataContract and keeps its props through
 * AbstractPropertyContainer. It holds a call name, request begin and end times, child frames in
 * stacks, and a set of exceptions. The trace id and the ignored flag are read and written through
 * the shared Props descriptors, and FindFrames walks the stacks tree to select frames.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Belnonia.Agent.Extensions;

namespace Belnonia.Agent.Tracing
{
    [DataContract]
    public class TraceFrame : AbstractPropertyContainer, ITrace
    {
        [DataMember]
        public string call { get; set; }

        [DataMember]
        public decimal reqBegin { get; set; }

        [DataMember]
        public decimal reqEnd { get; set; }

        [DataMember]
        public decimal? EndSpanTime { get; set; }

        [DataMember]
        public List<ITrace> stacks { get; set; }

        [DataMember]
        public HashSet<ITraceException> exceptions { get; set; }
        /// <summary>
        /// Not marked DataMember, so DataContract serialization leaves it out.
        /// </summary>
        public int FrameCount { get; set; }

        public TraceFrame()
        {
            this.exceptions = null;
            this.stacks = null;
        }

        public string GetTraceId()
        {
            string traceId;

            if (Props.TraceId.TryGet(this, out traceId))
            {
                return traceId;
            }

            return null;
        }

        public void SetTraceId(string traceId)
        {
            Props.TraceId.Set(this, traceId);
        }

        public IEnumerable<ITrace> FindFrames(System.Func<ITrace, bool> frameSelector = null)
        {
            return FindFrames(stacks, frameSelector);
        }

        /// <summary>
        /// Lazy depth-first walk that tests each frame before visiting its children. For stacks [A
        /// with child B, C] and a selector that accepts all, the order is A, B, C. A null selector
        /// yields nothing, and a null list counts as empty. Each level reads its list's Count once,
        /// when enumeration first reaches that level.
        /// </summary>
        public IEnumerable<ITrace> FindFrames(List<ITrace> stacks, System.Func<ITrace, bool> frameSelector = null)
        {
            var frames = stacks ?? new List<ITrace>();
            var framesMax = frames.Count;

            for (var i = 0; i < framesMax; i++)
            {
                var frame = frames[i];

                if (frameSelector != null && frameSelector(frame))
                {
                    yield return frame;
                }

                if (frame.stacks != null && frame.stacks.Count > 0)
                {
                    foreach (var childFrame in frame.FindFrames(frame.stacks, frameSelector))
                    {
                        yield return childFrame;
                    }
                }
            }
        }

        public override string ToString()
        {
            return call;
        }

        /// <summary>
        /// Returns false in three cases: props is null, the IGNORED key is missing, or its value
        /// does not parse as a boolean.
        /// </summary>
        public bool IsIgnored()
        {
            if (props == null)
            {
                return false;
            }

            bool ignored;

            if (Props.Ignored.TryGet(this, out ignored))
            {
                return ignored;
            }

            return false;
        }
    }
}
