/*
 * Plain settable payload classes that ChatEvent converts to and from its JObject payload, plus the
 * identity record used to build SessionInfo events.
 */
namespace IF.Unity.Chat.Scripts
{
    public sealed class UserInputPayload { public string Text { get; set; } }
    public sealed class OpenUrlPayload { public string Url { get; set; } }
    /// <summary>
    /// Among the ChatEvent factories, only ClosingNotice sets EndsTurn to true; Notice leaves it
    /// false.
    /// </summary>
    public sealed class NoticePayload { public string Message { get; set; } public bool EndsTurn { get; set; } }
    public sealed class SetScalePayload { public float Scale { get; set; } }
    public sealed class CommandInputPayload { public string Command { get; set; } public string[] Args { get; set; } }
    public sealed class ImageAttachedPayload
    {
        public bool Attached { get; set; }
        public int Bytes { get; set; }
        public string Id { get; set; }
        /// <summary>
        /// Id and PreviewDataUri may be null; when they are, the shared serializer leaves them out
        /// of the payload.
        /// </summary>
        public string PreviewDataUri { get; set; }
    }
    public sealed class UserEchoPayload { public string Text { get; set; } public string[] Images { get; set; } }
    public sealed class RemoveImagePayload { public string Id { get; set; } }
    public sealed class UIActionPayload { public string Action { get; set; } }

    /// <summary>
    /// Never serialized directly. ChatEvent.SessionInfo copies its four values into an anonymous
    /// object, and TrainId also becomes the event's session id.
    /// </summary>
    public sealed class ChatSessionIdentity
    {
        public string TrainId { get; set; }
        public string WorkspaceId { get; set; }
        public string WorkspaceName { get; set; }
        public string DisplayName { get; set; }
    }
}
