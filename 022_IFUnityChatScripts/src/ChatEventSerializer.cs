/*
 * Holds one set of JSON settings for chat envelopes: camelCase names, null values omitted and no
 * indentation. Serialize and Deserialize apply these settings to whole events.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace IF.Unity.Chat.Scripts
{
    public static class ChatEventSerializer
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.None
        };

        /// <summary>
        /// Creates a new serializer from the shared settings on every access; ChatEvent.Create uses
        /// it for payloads.
        /// </summary>
        internal static JsonSerializer PayloadSerializer => JsonSerializer.Create(Settings);

        public static string Serialize(ChatEvent chatEvent)
        {
            return JsonConvert.SerializeObject(chatEvent, Settings);
        }

        public static ChatEvent Deserialize(string json)
        {
            return JsonConvert.DeserializeObject<ChatEvent>(json, Settings);
        }
    }
}
