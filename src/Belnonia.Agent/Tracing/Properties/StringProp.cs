/*
 * Reads and writes a string stored as is in a container's props dictionary under Key, with no
 * parsing. Exists and Remove look only at the key.
 */
using System.Collections.Generic;

namespace Belnonia.Agent.Tracing.Properties
{
    /// <summary>
    /// Represents a string Property type
    /// </summary>
    public class StringProp : AbstractProp<string>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StringProp"/> class.
        /// </summary>
        /// <param name="propKey">The key of this Property</param>
        public StringProp(string propKey)
           : base(propKey) { }

        public override bool Exists(IPropertyContainer container)
        {
            if (container?.props == null)
            {
                return false;
            }

            return container.props.ContainsKey(Key);
        }

        public override bool TryGet(IPropertyContainer container, out string propValue)
        {
            if (container?.props?.ContainsKey(Key) ?? false)
            {
                // Succeeds whenever the key is present, even if the stored value is null or empty,
                // because the value itself is never checked.
                propValue = container.props[Key];                

                return true;
            }

            propValue = null;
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

        public override void Set(IPropertyContainer container, string propValue)
        {
            if (container == null)
            {
                return;
            }

            if (container.props == null)
            {
                container.props = new Dictionary<string, string>();
            }

            // A null propValue is stored as is, so Exists and TryGet then report true while the
            // value read back is null.
            container.props[Key] = propValue;
        }
    }
}
