using System;

namespace Belnonia.Agent.Tracing.Properties
{
    /// <summary>
    /// Abstract base class for Property types
    /// </summary>
    /// <typeparam name="T">The base type of this Property</typeparam>
    public abstract class AbstractProp<T> where T : IComparable, IConvertible, IEquatable<T>
    {
        /// <summary>
        /// The key of this Property
        /// </summary>
        public string Key { get; }

        /// <summary>
        /// A key that is only whitespace is rejected as well, still with ArgumentNullException.
        /// </summary>
        protected AbstractProp(string propKey)
        {
            if (string.IsNullOrWhiteSpace(propKey))
            {
                throw new ArgumentNullException(nameof(propKey));
            }

            Key = propKey;
        }

        /// <summary>
        /// Gets the underlying string value of the Property from the Property Container if it exists, otherwise null.
        /// </summary>
        /// <param name="container">The Property Container</param>
        /// <returns>The underlying Property value if it exists, otherwise null</returns>
        public string Get(IPropertyContainer container)
        {
            // Returns the raw stored string with no parsing. The result is null when the
            // container, its props or the key is missing, and also when the stored value is null.
            if (container?.props?.ContainsKey(Key) ?? false)
            {
                return container.props[Key];
            }

            return null;
        }

        /// <summary>
        /// Gets a value to indicate whether this Property exists on the Property Container
        /// </summary>
        /// <param name="container">The Property Container</param>
        /// <returns>True if this Property exists on the Property Container, otherwise false</returns>
        public abstract bool Exists(IPropertyContainer container);

        /// <summary>
        /// Attempts to find a Property value and if found parse it into the required generic type
        /// </summary>
        /// <param name="container">The Property Container</param>
        /// <param name="propValue">The value of the Property parsed into the required type if it exists, or default of the required type if it doesn't exist or cannot be parsed into the required type</param>
        /// <returns>True if the Property value exists and could be successfully parsed into the required type, otherwise false</returns>
        public abstract bool TryGet(IPropertyContainer container, out T propValue);

        /// <summary>
        /// Removes this Property from the Property Container
        /// </summary>
        /// <param name="container">The Property Container</param>
        public abstract void Remove(IPropertyContainer container);

        /// <summary>
        /// Sets the value of this Property
        /// </summary>
        /// <param name="container">The Property Container</param>
        /// <param name="propValue">The value of this property</param>
        public abstract void Set(IPropertyContainer container, T propValue);
    }
}
