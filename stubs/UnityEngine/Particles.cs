// Stand-in for Unity's particle system and skinned mesh renderer: a particle system is playing or stopped (no particles
// are simulated); a skinned mesh renderer is a renderer with the off-screen update flag.
namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class ParticleSystem : Component
    {
        public bool playOnAwake = true;
        public bool isPlaying { get; private set; }

        public void Play(bool withChildren = true)
        {
            isPlaying = true;
            if (withChildren) foreach (var child in GetComponentsInChildren<ParticleSystem>()) child.isPlaying = true;
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            isPlaying = false;
            if (withChildren) foreach (var child in GetComponentsInChildren<ParticleSystem>()) child.isPlaying = false;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public bool updateWhenOffscreen;
    }
}
