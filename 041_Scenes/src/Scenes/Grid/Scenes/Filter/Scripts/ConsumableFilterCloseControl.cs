/*
 * Close button for the filter panel: selecting or unselecting it calls the parent panel's
 * OnUnselect, which hides the option grid space and this button.
 */
using IF.Unity.UI.Input.Scripts;

namespace Scenes.Grid.Scenes.Filter.Scripts
{
    public class ConsumableFilterCloseControl : InteractableControl
    {
        public ConsumableFilterControl Parent;

        protected override bool ReleaseAfterSelect => true;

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
