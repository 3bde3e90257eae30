/*
 * Each frame, turns movement axes and shift keys into a walk, run or idle state. It then makes the
 * required AudioSource play the walk clip, the run clip, or nothing to match.
 */
using UnityEngine;
namespace ToLibrary.Scripts
{
    [RequireComponent (typeof (AudioSource))]
    public class MovementSoundContreller : MonoBehaviour
    {
        public AudioClip walk;
        public AudioClip run;
        /// <summary>
        /// GetState sets both flags each frame, and at most one is true.
        /// </summary>
        bool isWalking;
        bool isRunning;
        // Update is called once per frame
        void Update()
        {
            GetState();
            PlayAudio();
        }
        void GetState()
        {
            // GetAxis is smoothed for keyboard input, so the state can stay moving for a few
            // frames after the keys are released.
            if (Mathf.Abs(Input.GetAxis("Horizontal")) > 0 || Mathf.Abs(Input.GetAxis("Vertical")) > 0)//if moving
            {
                // Shift only matters while moving; shift alone leaves both flags false.
                if (Input.GetKey("left shift") || Input.GetKey("right shift"))//running
                {
                    isWalking = false;
                    isRunning = true;
                }
                else//walking
                {
                    isWalking = true;
                    isRunning = false;
                }
            }
            else //if not moving
            {
                isWalking = false;
                isRunning = false;
            }
        }
        void PlayAudio()
        {
            if (isWalking)
            {
                // A clip change stops the old clip first: walk to run stops walk and assigns run,
                // then the check below starts it.
                if (GetComponent<AudioSource>().clip != walk)
                {
                    GetComponent<AudioSource>().Stop();
                    GetComponent<AudioSource>().clip = walk;
                }
                // Restarts the clip whenever it has finished, so held movement repeats it.
                if (!GetComponent<AudioSource>().isPlaying)
                {
                    GetComponent<AudioSource>().Play();
                }
            }
            else if (isRunning)
            {
                if (GetComponent<AudioSource>().clip != run)
                {
                    GetComponent<AudioSource>().Stop();
                    GetComponent<AudioSource>().clip = run;
                }
                if (!GetComponent<AudioSource>().isPlaying)
                {
                    GetComponent<AudioSource>().Play();
                }
            }
            else
            {
                // Runs on every idle frame, so sound ends as soon as movement does.
                GetComponent<AudioSource>().Stop();
            }
        }
    }
}
