/*
 * Remove button on an option: selecting and unselecting both call the option's OnUnselect, so
 * either input clears the filter.
 */
using IF.Unity.UI.Input.Scripts;

namespace Scenes.Grid.Scenes.Filter.Scripts
{
    public class ConsumableFilterOptionRemoveControl : InteractableControl
    {
        public ConsumableFilterOptionControl Parent;

        protected override bool ReleaseAfterSelect => true;

        /// <summary>
        /// This empty override does not call base, so the base class's Start logic does not run for
        /// this button.
        /// </summary>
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
