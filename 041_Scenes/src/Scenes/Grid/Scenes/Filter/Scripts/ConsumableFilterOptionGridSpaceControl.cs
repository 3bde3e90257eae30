/*
 * Scroll area for filter options. Unselecting it closes the parent panel. Previous and next move
 * every listed child by ScrollRate along local Y.
 */
using System.Collections.Generic;
using IF.Unity.UI.Input.Scripts;
using UnityEngine;

namespace Scenes.Grid.Scenes.Filter.Scripts
{
    public class ConsumableFilterOptionGridSpaceControl : InteractableControl
    {
        public ConsumableFilterControl Parent;

        public float ScrollRate = 0.5f;
        public List<Transform> ScrollableChildren = new();

        protected override bool ReleaseAfterSelect => true;

        public override void OnUnselect()
        {
            Parent.OnUnselect();
        }

        public override void OnPrevious()
        {
            foreach (var scrollableChild in ScrollableChildren)
            {
                // Each call adds the same step, so three calls at 0.5 raise every child by 1.5
                // units.
                scrollableChild.localPosition += new Vector3(0, ScrollRate, 0);
            }
        }

        public override void OnNext()
        {
            foreach (var scrollableChild in ScrollableChildren)
            {
                scrollableChild.localPosition -= new Vector3(0, ScrollRate, 0);
            }
        }
    }
}
