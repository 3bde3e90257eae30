using System;
using UnityEngine;
namespace ToLibrary.Scripts
{
    [RequireComponent(typeof(Light))]
    public class LightOscillatationControl : MonoBehaviour
    {
        public TimeSpan Duration = TimeSpan.FromSeconds(15);
        public float RangeMultiplier = 0.75f;
        public bool Continuous;
        private Light _light;
        private float _baseRange;
        void Start()
        {
            _light = GetComponent<Light>();
            _baseRange = _light.range;
        }
        void Update()
        {
            if (!Continuous)
            {
                // When not continuous the range is forced to zero every frame.
                _light.range = 0;
                return;
            }
            // Sine of 5t repeats about every 1.26 seconds; the default multiplier keeps it within
            // 0.75 of the original range.
            _light.range = _baseRange + Mathf.Sin(Time.time * 5) * RangeMultiplier;
        }
    }
}
