/*
 * Include button on an option: select and unselect pass straight to the option, which sets the
 * filter on select and clears it on unselect.
 */
using IF.Unity.UI.Input.Scripts;

namespace Scenes.Grid.Scenes.Filter.Scripts
{
    public class ConsumableFilterOptionIncludeControl : InteractableControl
    {
        public ConsumableFilterOptionControl Parent;

        protected override bool ReleaseAfterSelect => true;

        public override void OnSelect()
        {
            Parent.OnSelect();
        }

        public override void OnUnselect()
        {
            Parent.OnUnselect();
        }
    }
}
