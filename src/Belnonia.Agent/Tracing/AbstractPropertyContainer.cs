using System.Collections.Generic;
using System.Runtime.Serialization;
using Belnonia.Agent.Configuration;

namespace Belnonia.Agent.Tracing
{
    /// <summary>
    /// An applicaiton object that needs to be serialized in to JSON and passed between .NET app domains.
    /// </summary>
    [DataContract]
    public abstract class AbstractPropertyContainer
    {
        /// <summary>
        /// Null until EnableDebugging is first read; after that the cached value is returned and
        /// later changes to AgentConfig.Settings are not seen.
        /// </summary>
        private static bool? _EnableDebugging;

        protected AbstractPropertyContainer()
        {
        }

        /// <summary>
        /// Custom span properties
        /// </summary>
        [DataMember]
        public Dictionary<string, string> props { get; set; }

        /// <summary>
        /// Extracts properties from the span into a new container
        /// </summary>
        /// <returns></returns>
        public IPropertyContainer ExtractProperties()
        {
            // A null or empty props gives a fresh container with nothing copied, so callers always
            // get a container and never null.
            if (props == null || props.Count == 0)
            {
                return new DefaultPropertyContainer();
            }
            else
            {
                // The copy goes into a new dictionary, so adding to the returned container never
                // changes this span's props.
                var container = new DefaultPropertyContainer();
                container.props = new Dictionary<string, string>();

                foreach (var property in props)
                {
                    container.props.Add(property.Key, property.Value);
                }
                return container;
            }
        }

        /// <summary>
        /// Injects provided properties to span from it's parent
        /// </summary>
        /// <param name="sourceContainer">Parent property container</param>
        /// <param name="overwrite">Should overwrite existing container properties</param>
        public void InjectProperties(IPropertyContainer sourceContainer, bool overwrite = false)
        {
            // A null source, or one with null or empty props, leaves this container as it was;
            // props also stays null if it was null.
            if (sourceContainer?.props == null || sourceContainer.props.Count == 0) return;

            if (props == null) props = new Dictionary<string, string>();

            var destinationProps = this.props;

            foreach (var pair in sourceContainer.props)
            {
                // A key already present keeps its value unless overwrite is set. For example, with
                // {A=1} here and {A=2, B=3} from the parent, the result is {A=1, B=3}, or {A=2,
                // B=3} when overwriting.
                if (destinationProps.ContainsKey(pair.Key))
                {
                    if (overwrite) destinationProps[pair.Key] = pair.Value;
                }
                else
                {
                    destinationProps.Add(pair.Key, pair.Value);
                }
            }
        }


        /// <summary>
        /// The first read fixes the value for the process; a null Settings counts as false and is
        /// cached as false too.
        /// </summary>
        public static bool EnableDebugging
        {
            get
            {
                // return the cached value if we have it
                if (_EnableDebugging != null)
                {
                    return _EnableDebugging.Value;
                }

                if (AgentConfig.Settings?.EnableDebugging ?? false)
                {
                    _EnableDebugging = true;
                    return true;
                }

                _EnableDebugging = false;
                return false;
            }
        }
    }
}
