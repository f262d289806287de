/*
 * Base for the hook classes, giving them a cached debug-logging flag and a helper that walks up a
 * chain of spans.
 */
using Belnonia.Agent.Configuration;
using Belnonia.Agent.Tracing;

namespace Belnonia.Agent.Wrappers
{
    public abstract class WrapperBase
    {
        /// <summary>
        /// Filled from AgentConfig on first access and then kept, including false when Settings is
        /// null, so later changes to the setting are not seen.
        /// </summary>
        private static bool? _EnableDebugging;

        public static bool EnableDebugging
        {
            get
            {
                if (_EnableDebugging.HasValue)
                    return _EnableDebugging.Value;
                
                if (AgentConfig.Settings?.EnableDebugging == true)
                {
                    _EnableDebugging = true;
                    return true;
                }

                _EnableDebugging = false;
                return false;
            }
        }

        /// <summary>
        /// Walks up while a span has the same call name as its parent, and returns the topmost span
        /// of that run. A span whose parent differs, or that has no parent, is returned itself.
        /// </summary>
        protected static ISpan FindParentSpan(ISpan currentSpan)
        {
            if (currentSpan.Parent != null && currentSpan.Call == currentSpan.Parent.Call)
            {
                return FindParentSpan(currentSpan.Parent);
            }

            return currentSpan;
        }
    }
}
