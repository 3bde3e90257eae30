/*
 * Writes every entry of Tips to the log once, in list order, after SecondsBeforeTips seconds, then
 * removes this component. With no tips, it removes itself in Awake.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace ToLibrary.UI.Scripts
{
    public class StartLogMessageControl : MonoBehaviour
    {
        public List<string> Tips = new List<string>();
        [Range(5, 30)]
        public int SecondsBeforeTips = 10;
        
        private float _timeSinceLastTooltip;
        void Awake()
        {
            if (!Tips.Any())
            {
                // Destroy(this) removes only this component, never the GameObject.
                Destroy(this);
                return;
            }
        }
        void Update()
        {
            _timeSinceLastTooltip += Time.deltaTime;
            if (_timeSinceLastTooltip > SecondsBeforeTips)
            {
                foreach (var tip in Tips)
                {
                    Debug.Log(tip);
                }
                Destroy(this);
            }
        }
    }
}
