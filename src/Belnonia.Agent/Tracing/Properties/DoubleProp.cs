/*
 * Reads and writes a double kept as text in a container's props dictionary under Key. Set and
 * TryGet both use the invariant culture, so values written on one machine parse the same way on
 * another.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Belnonia.Agent.Tracing.Properties
{
    /// <summary>
    /// Represents a double Property type
    /// </summary>
    public class DoubleProp : AbstractProp<double>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DoubleProp"/> class.
        /// </summary>
        /// <param name="propKey">The key of this Property</param>
        public DoubleProp(string propKey)
           : base(propKey) { }

        public override bool Exists(IPropertyContainer container)
        {
            if (container?.props == null)
            {
                return false;
            }

            return container.props.ContainsKey(Key);
        }

        public override bool TryGet(IPropertyContainer container, out double propValue)
        {
            if (container?.props?.ContainsKey(Key) ?? false)
            {
                var value = container.props[Key];

                // NumberStyles.Float accepts a sign, a decimal point and an exponent such as
                // "1.5E-07", but not group separators. So "1,000" fails, and propValue becomes 0
                // with a false return.
                if (!string.IsNullOrWhiteSpace(value) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedValue))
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

        public override void Set(IPropertyContainer container, double propValue)
        {
            if (container == null)
            {
                return;
            }

            if (container.props == null)
            {
                container.props = new Dictionary<string, string>();
            }

            // The "R" format writes text that parses back to the same double, always with a period
            // as the separator; for example, 0.1 is stored as "0.1" even under a comma-decimal
            // culture.
            container.props[Key] = propValue.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}
