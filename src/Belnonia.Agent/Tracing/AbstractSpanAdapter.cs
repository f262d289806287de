using Belnonia.Agent.Configuration;
using System;
using Belnonia.Agent.Extensions;

namespace Belnonia.Agent.Tracing
{
    /// <summary>
    /// Provides logic that is common for all SpanAdapters
    /// Provides ability to set parent and create a new Span
    /// </summary>
    public abstract class AbstractSpanAdapter : AbstractPropertyContainer, IPropertyContainer
    {
        /// <summary>
        /// Source where span was generated
        /// </summary>
        public abstract string SpanSource { get; }

        /// <summary>
        /// Call name in format ClassName.MethodName
        /// </summary>
        protected string Call { get; }

        /// <summary>
        /// Settings of the Agent
        /// </summary>
        protected IBelnoniaAgentSettings Settings { get; }

        protected bool Async { get; private set; }

        protected bool Ignored { get; private set; }

        /// <summary>
        /// className and methodName must be non-blank; whitespace-only values also throw, as
        /// ArgumentNullException. settings is stored without a check.
        /// </summary>
        protected AbstractSpanAdapter(IBelnoniaAgentSettings settings, string className, string methodName)
        {
            if (string.IsNullOrWhiteSpace(className))
            {
                throw new ArgumentNullException(nameof(className));
            }

            if (string.IsNullOrWhiteSpace(methodName))
            {
                throw new ArgumentNullException(nameof(methodName));
            }

            // For example, "Reader" and "Read" give "Reader.Read". GetCall returns this value
            // unless a subclass overrides it.
            this.Call = className + "." + methodName;
            this.Settings = settings;

        }

        public virtual ISpan CreateSpan()
        {
            var span = new Span(GetCall());

            // NOTE: We record the start time of the span on CreateSpan
            //       instead of Span constructor so we don't include other operations like
            //       context or settings lookup
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeMillisecondsWithDecimals();
            span.SetStartTime(timestamp);

            // Async and Ignored are one-way flags with no reset, so every span this adapter
            // creates after the setter call carries them.
            if (Async)
            {
                Props.TraceType.Set(span, Enums.TraceType.ASYNC.ToString());
            }

            if (this.Ignored)
            {
                Props.Ignored.Set(span, true);
            }

            // Inject persisted properties
            span.InjectProperties(this, false);

            return span;
        }

        /// <summary>
        /// Both BeginSpan and EndSpan ignore their argument and return a new span from CreateSpan.
        /// </summary>
        public virtual ISpan BeginSpan(object obj = null)
        {
            return this.CreateSpan();
        }

        public virtual ISpan EndSpan(object obj)
        {
            return this.CreateSpan();
        }

        public virtual string GetCall()
        {
            return this.Call;
        }

        public void SetAsync()
        {
            this.Async = true;
        }

        public void SetIgnored()
        {
            this.Ignored = true;
        }
    }
}
