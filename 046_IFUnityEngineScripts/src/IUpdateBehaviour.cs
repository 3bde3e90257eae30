/*
 * Declares a public Update, which DelayedEnableControl and DelayedLoopAudioSourceControl
 * implement.
 */
namespace IF.Unity.Engine.Scripts
{
    public interface IUpdateBehaviour
    {
        void Update();
    }
}
