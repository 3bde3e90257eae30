/*
 * Replays an AudioSource after it has stayed silent for longer than CoolingTime seconds. The
 * counter advances only on frames where the source is not playing.
 */
using UnityEngine;

namespace IF.Unity.Engine.Scripts.Sound
{
    public class DelayedLoopAudioSourceControl : StrictMonoBehaviour, IUpdateBehaviour
    {
        public float CoolingTime = 15;
        public AudioSource Source;
        
        private double _timeSinceLastPlay;

        public void Update()
        {
            if (Source == null) return;
            if (Source.isPlaying) return;
            // The counter starts at 0, so with the default of 15 even the first play waits until
            // just over 15 silent seconds have passed.
            if (_timeSinceLastPlay > CoolingTime)
            {
                Source.Play();
                _timeSinceLastPlay = 0;
            }
            else _timeSinceLastPlay += Time.deltaTime;
        }
    }
}
