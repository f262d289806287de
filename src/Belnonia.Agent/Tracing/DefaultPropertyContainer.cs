namespace Belnonia.Agent.Tracing
{
    /// <summary>
    /// An object that needs to be serialized in to JSON and passed between .NET app domains.
    /// </summary>
    public class DefaultPropertyContainer : AbstractPropertyContainer, IPropertyContainer
    {
        /// <summary>
        /// Adds nothing to AbstractPropertyContainer; it gives a concrete container to create.
        /// </summary>
        public DefaultPropertyContainer()
        {
        }
    }
}
