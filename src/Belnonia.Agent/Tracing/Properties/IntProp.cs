/*
 * Reads and writes an int kept as text in a container's props dictionary under Key. Set formats
 * the number and TryGet parses it back, while Exists and Remove look only at the key.
 */
using System.Collections.Generic;

namespace Belnonia.Agent.Tracing.Properties
{
    /// <summary>
    /// Represents an integer Property type
    /// </summary>
    public class IntProp : AbstractProp<int>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IntProp"/> class.
        /// </summary>
        /// <param name="propKey">The key of this Property</param>
        public IntProp(string propKey)
           : base(propKey) { }

        public override bool Exists(IPropertyContainer container)
        {
            if (container?.props == null)
            {
                return false;
            }

            return container.props.ContainsKey(Key);
        }

        public override bool TryGet(IPropertyContainer container, out int propValue)
        {
            if (container?.props?.ContainsKey(Key) ?? false)
            {
                var value = container.props[Key];

                // Out-of-range text such as "3000000000", or a fraction such as "1.5", fails and
                // yields 0 with false. A stored "0" also yields 0 but returns true, so only the
                // return value separates zero from missing.
                if (!string.IsNullOrWhiteSpace(value) && int.TryParse(value, out int parsedValue))
                {
                    propValue = parsedValue;
                    return true;
                }
            }

            propValue = 0;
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

        public override void Set(IPropertyContainer container, int propValue)
        {
            if (container == null)
            {
                return;
            }

            if (container.props == null)
            {
                container.props = new Dictionary<string, string>();
            }

            // Formatted with the current culture, the same culture int.TryParse uses when reading.
            container.props[Key] = propValue.ToString();
        }
    }
}
