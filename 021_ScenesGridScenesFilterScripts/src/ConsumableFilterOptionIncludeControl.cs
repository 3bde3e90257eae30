/*
 * Include button of an option: selecting or unselecting it goes to the option's matching handler,
 * so selecting sets the filter.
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
