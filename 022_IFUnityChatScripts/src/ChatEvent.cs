/*
 * Builds and reads the chat envelope, which carries a type string, an optional session id, a
 * timestamp and a JSON object payload. Each named factory passes a fixed type string and a payload
 * shape to Create. Create converts the payload to a JObject through the shared camelCase
 * serializer, so payload keys follow the same naming as the envelope written by
 * ChatEventSerializer. PayloadAs turns the stored JObject back into a typed payload class. Create
 * never sets Timestamp, so it stays zero unless a caller assigns it.
 */
using Newtonsoft.Json.Linq;

namespace IF.Unity.Chat.Scripts
{
    public sealed class ChatEvent
    {
        public string Type { get; set; }
        public string SessionId { get; set; }
        public long Timestamp { get; set; }
        public JObject Payload { get; set; }

        /// <summary>
        /// Returns default(T) when the event has no payload, as with ThinkingEnd or Interrupt.
        /// Otherwise it converts with the default Newtonsoft serializer, whose case-insensitive
        /// property matching lets camelCase keys such as message bind to PascalCase classes such as
        /// NoticePayload.
        /// </summary>
        public T PayloadAs<T>()
        {
            return Payload == null ? default : Payload.ToObject<T>();
        }

        /// <summary>
        /// A null payload leaves Payload null rather than an empty object, and the ignore-null
        /// setting then drops the payload key from serialized output. Inside a payload, names are
        /// camel-cased, so NoticePayload.Message becomes message, and null properties are omitted.
        /// </summary>
        public static ChatEvent Create(string type, object payload = null, string sessionId = null)
        {
            return new ChatEvent
            {
                Type = type,
                SessionId = sessionId,
                Payload = payload == null ? null : JObject.FromObject(payload, ChatEventSerializer.PayloadSerializer)
            };
        }

        public static ChatEvent StreamingToken(string text, string sessionId = null)
            => Create("StreamingToken", new { text }, sessionId);
        public static ChatEvent StreamingEnd(string fullText, string sessionId = null)
            => Create("StreamingEnd", new { fullText }, sessionId);
        /// <summary>
        /// Without content, the event carries no payload at all, rather than an object holding a
        /// null content.
        /// </summary>
        public static ChatEvent ThinkingStart(string content = null, string sessionId = null)
            => Create("ThinkingStart", content == null ? null : new { content }, sessionId);
        public static ChatEvent Notice(string message, string sessionId = null)
            => Create("Notice", new NoticePayload { Message = message }, sessionId);
        /// <summary>
        /// Uses the same Notice type as Notice; only the endsTurn flag set to true sets it apart in
        /// the payload.
        /// </summary>
        public static ChatEvent ClosingNotice(string message, string sessionId = null)
            => Create("Notice", new NoticePayload { Message = message, EndsTurn = true }, sessionId);
        public static ChatEvent SetScale(float scale, string sessionId = null)
            => Create("SetScale", new SetScalePayload { Scale = scale }, sessionId);
        public static ChatEvent ThinkingEnd(string sessionId = null)
            => Create("ThinkingEnd", null, sessionId);
        public static ChatEvent ToolCallStart(string name, object args = null, string sessionId = null)
            => Create("ToolCallStart", new { name, args }, sessionId);
        public static ChatEvent ToolCallEnd(string name, string result, bool success, string sessionId = null)
            => Create("ToolCallEnd", new { name, result, success }, sessionId);
        public static ChatEvent SpokenResponse(string text, string sessionId = null)
            => Create("SpokenResponse", new { text }, sessionId);
        public static ChatEvent UserEcho(string text, string sessionId = null)
            => Create("UserEcho", new UserEchoPayload { Text = text }, sessionId);
        /// <summary>
        /// A null images array is dropped by the ignore-null setting, so the payload then matches
        /// the text-only overload.
        /// </summary>
        public static ChatEvent UserEcho(string text, string[] images, string sessionId = null)
            => Create("UserEcho", new UserEchoPayload { Text = text, Images = images }, sessionId);
        public static ChatEvent Error(string message, string sessionId = null)
            => Create("Error", new { message }, sessionId);
        public static ChatEvent ImageAttached(bool attached, int bytes, string id = null, string previewDataUri = null, string sessionId = null)
            => Create("ImageAttached", new ImageAttachedPayload
            {
                Attached = attached,
                Bytes = bytes,
                Id = id,
                PreviewDataUri = previewDataUri
            }, sessionId);
        public static ChatEvent Interrupt(string sessionId = null)
            => Create("Interrupt", null, sessionId);
        /// <summary>
        /// Throws on a null identity and uses TrainId as the envelope's session id. The session id
        /// and the payload's trainId therefore always carry the same value. The payload keys are
        /// written in camelCase by hand.
        /// </summary>
        public static ChatEvent SessionInfo(ChatSessionIdentity identity)
        {
            if (identity == null) throw new System.ArgumentNullException(nameof(identity));
            return Create("SessionInfo", new
            {
                trainId = identity.TrainId,
                workspaceId = identity.WorkspaceId,
                workspaceName = identity.WorkspaceName,
                displayName = identity.DisplayName
            }, identity.TrainId);
        }
    }
}
