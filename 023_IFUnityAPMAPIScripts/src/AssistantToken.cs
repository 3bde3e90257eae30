namespace IF.Unity.APM.API.Scripts
{
    /// <summary>
    /// The access token an assistant-performed call should use, annotated with whether it is the
    /// subordinate assistant's own delegated credential (so the platform attributes the action to
    /// the assistant) or the interactive user's fallback.
    /// </summary>
    public readonly struct AssistantToken
    {
        /// <summary>
        /// A fallback token may be null if the user token passed in was null; the value is stored
        /// as given.
        /// </summary>
        public AssistantToken(string accessToken, bool isAssistantScoped)
        {
            AccessToken = accessToken;
            // False marks the user-token fallback.
            IsAssistantScoped = isAssistantScoped;
        }

        /// <summary>The bearer token to call with.</summary>
        public string AccessToken { get; }

        /// <summary>True when this is the assistant's own credential; false when it falls back to the user's.</summary>
        public bool IsAssistantScoped { get; }
    }
}
