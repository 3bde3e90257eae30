namespace IF.Unity.Assistant.Scripts
{
    /// <summary>Why entering an instance was refused (see <see cref="EnterRefusal.Classify"/>).</summary>
    public enum EnterRefusalKind
    {
        None,
        SignInExpired,
        NoAccess
    }

    /// <summary>Where the client goes after a refusal (see <see cref="EnterRefusal.NextScreenFor"/>).</summary>
    public enum EnterRefusalNextScreen
    {
        None,
        SignIn,
        GridPicker
    }
}
