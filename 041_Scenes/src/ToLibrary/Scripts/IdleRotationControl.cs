/*
 * Spins the object about its Y axis once no key or scroll input has arrived for
 * IdleTimeoutSeconds; any such input resets the timer, can snap rotation back to identity, and
 * reverses the spin for the next idle spell.
 */
using UnityEngine;
namespace ToLibrary.Scripts
{
    public class IdleRotationControl : MonoBehaviour
    {
        [Range(0.1f, 180)]
        public float YAngle = 0.2f;
        [Range(-1, 300)]
        public int IdleTimeoutSeconds = 10;
        public bool ResetOrientationWhenNotIdle = true;
        private float _timeOutTimer = 0;
        private float _direction = 1;
        void Start()
        {
           
        }
        void Update()
        {
            // A negative timeout switches the whole behaviour off.
            if(IdleTimeoutSeconds < 0)
            {
                return;
            }
            _timeOutTimer += Time.deltaTime;
            if(Input.anyKey || Input.mouseScrollDelta.magnitude > 0)
            {
                _timeOutTimer = 0;
                if (ResetOrientationWhenNotIdle)
                {
                    transform.localRotation = Quaternion.identity;
                }
                _direction *= -1;
            }
            if (_timeOutTimer > IdleTimeoutSeconds)
            {
                // The angle is in degrees per frame, so speed follows frame rate: 0.2 at 60 fps is
                // 12 degrees a second.
                transform.Rotate(0, YAngle * _direction, 0);
            }
        }
    }
}
