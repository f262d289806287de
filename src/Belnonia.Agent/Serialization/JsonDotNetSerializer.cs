/*
 * Serializes and deserializes with Newtonsoft.Json, using per-instance settings when they are
 * given. The static constructor sets process-wide JsonConvert defaults that omit null values.
 * Empty input and null objects are rejected.
 */
using System;
using Newtonsoft.Json;

namespace Belnonia.Agent.Serialization
{
    public class JsonDotNetSerializer : ISerializer
    {
        private readonly JsonSerializerSettings _settings;

        public string FileExtension => ".json";

        /// <summary>
        /// JsonConvert.DefaultSettings is global, so this change affects every JsonConvert call in
        /// the process once the type is first used. It is also the whole configuration when the
        /// parameterless constructor leaves _settings null.
        /// </summary>
        static JsonDotNetSerializer()
        {
            JsonConvert.DefaultSettings = () => new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            };
        }

        public JsonDotNetSerializer()
        {
        }

        public JsonDotNetSerializer(JsonSerializerSettings settings)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        public T Deserialize<T>(string input)
        {
            // Whitespace-only input is rejected too, raising ArgumentNullException instead of a
            // JSON parse error.
            if (string.IsNullOrWhiteSpace(input))
            {
                throw new ArgumentNullException(nameof(input));
            }

            return JsonConvert.DeserializeObject<T>(input, _settings);
        }

        public string Serialize<T>(T obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException(nameof(obj));
            }

            return JsonConvert.SerializeObject(obj, _settings);
        }
    }
}
