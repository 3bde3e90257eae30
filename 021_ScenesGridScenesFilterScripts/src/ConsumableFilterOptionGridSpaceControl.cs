/*
 * Scrolls the option grid by moving each listed child ScrollRate units along local Y, up for
 * previous and down for next, and closes the panel when unselected.
 */
using System.Collections.Generic;
using IF.Unity.UI.Input.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scenes.Filter.Scripts
{
    public class ConsumableFilterOptionGridSpaceControl : InteractableControl
    {
        public ConsumableFilterControl Parent;
        public List<Transform> ScrollableChildren = new List<Transform>();
        public float ScrollRate = 0.5f;

        protected override bool ReleaseAfterSelect => true;

        public override void OnUnselect()
        {
            Parent.OnUnselect();
        }

        public override void OnPrevious()
        {
            foreach (var child in ScrollableChildren)
                child.localPosition += new Vector3(0, ScrollRate, 0);
        }

        public override void OnNext()
        {
            // With ScrollRate 0.5, two next steps move each child from y 0 to y -1.
            foreach (var child in ScrollableChildren)
                child.localPosition -= new Vector3(0, ScrollRate, 0);
        }
    }
}
