/*
 * Remove button of an option: both selecting and unselecting call the option's OnUnselect, so
 * either action clears the filter if it is set.
 */
using IF.Unity.UI.Input.Scripts;

namespace Scenes.Grid.Scenes.Filter.Scripts
{
    public class ConsumableFilterOptionRemoveControl : InteractableControl
    {
        public ConsumableFilterOptionControl Parent;

        protected override bool ReleaseAfterSelect => true;

        protected override void Start()
        {
        }

        public override void OnSelect()
        {
            Parent.OnUnselect();
        }

        public override void OnUnselect()
        {
            Parent.OnUnselect();
        }
    }
}
