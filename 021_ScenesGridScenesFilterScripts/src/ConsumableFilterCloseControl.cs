/*
 * Close button for a filter panel: selecting or unselecting it both call the panel's OnUnselect,
 * which hides the option grid and this button.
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
