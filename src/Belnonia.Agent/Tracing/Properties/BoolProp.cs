/*
 * Reads and writes a boolean kept as text in a container's props dictionary under Key. Set writes
 * "true" or "false", TryGet parses the text back, and Exists and Remove look only at the key.
 */
using System.Collections.Generic;

namespace Belnonia.Agent.Tracing.Properties
{
    /// <summary>
    /// Represents a boolean Property type
    /// </summary>
    public class BoolProp : AbstractProp<bool>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BoolProp"/> class.
        /// </summary>
        /// <param name="propKey">The key of this Property</param>
        public BoolProp(string propKey)
           : base(propKey) { }

        public override bool Exists(IPropertyContainer container)
        {
            if (container?.props == null)
            {
                return false;
            }

            return container.props.ContainsKey(Key);
        }

        public override bool TryGet(IPropertyContainer container, out bool propValue)
        {
            if (container?.props?.ContainsKey(Key) ?? false)
            {
                var value = container.props[Key];

                // bool.TryParse ignores case and surrounding spaces, so " TRUE " parses as true. A
                // missing key, null props, or a value such as "yes" yields false with a false
                // return. Only the return value tells a stored "false" apart from a bad value.
                if (!string.IsNullOrWhiteSpace(value) && bool.TryParse(value, out bool parsedValue))
                {
                    propValue = parsedValue;
                    return true;
                }
            }

            propValue = false;
            return false;
        }

        public override void Remove(IPropertyContainer container)
        {
            if (container?.props == null)
            {
                return;
            }

            if (container.props.ContainsKey(Key))
            {
                container.props.Remove(Key);
            }
        }

        /// <summary>
        /// A null container is skipped silently, and a missing props dictionary is created before
        /// writing.
        /// </summary>
        public override void Set(IPropertyContainer container, bool propValue)
        {
            if (container == null)
            {
                return;
            }

            if (container.props == null)
            {
                container.props = new Dictionary<string, string>();
            }

            container.props[Key] = (propValue == true ? "true" : "false");
        }
    }
}
