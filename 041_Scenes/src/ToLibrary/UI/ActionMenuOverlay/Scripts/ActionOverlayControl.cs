/*
 * At Start, creates one Button copy per character in Actions under ButtonContainer. The copies are
 * spaced XShift apart, centred on the container, and each is labelled with its character in upper
 * case.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
namespace ToLibrary.UI.ActionMenuOverlay.Scripts
{
    public class ActionOverlayControl : MonoBehaviour
    {
        public float XShift = 60;
        public GameObject Button;
        public GameObject ButtonContainer;
        public List<char> Actions = new List<char>();
        void Start()
        {
            var extra = Actions.Count % 2 == 0 ? XShift / 2 : 0;
            for (int i = 0; i < Actions.Count; i++)
            {
                // Integer halving centres the row: three actions at 60 give -60, 0 and 60, while
                // four give -120 to 60, shifted by an extra 30 to -90, -30, 30 and 90.
                var relativeX = ((Actions.Count / 2 * -1) + i) * XShift;
                var v3 = new Vector3(relativeX + extra, 0, 0);
                var button = Instantiate(Button, ButtonContainer.transform.position, ButtonContainer.transform.rotation, ButtonContainer.transform);
                button.transform.localPosition = v3;
                button.GetComponentInChildren<Text>().text = Actions[i].ToString().ToUpper();
            }
        }
    }
}
