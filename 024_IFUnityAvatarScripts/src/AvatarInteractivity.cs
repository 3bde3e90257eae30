namespace IF.Unity.Avatar.Scripts
{
    /// <summary>
    /// What an armature does depending on whether the local player drives it: inert armatures (previews, remote
    /// copies) neither ride platforms nor run arrival diagnostics.
    /// </summary>
    public static class AvatarInteractivity
    {
        public static bool RidesPlatforms(bool isInteractive) => isInteractive;

        public static bool RunsArrivalDiagnostics(bool requested, bool isInteractive) => requested && isInteractive;
    }
}
