/*
 * One selectable filter option: selecting it sets its filter through the parent panel, and
 * unselecting clears it. The include and remove buttons show which action is available. Previous
 * and next are passed to the grid space for scrolling.
 */
using IF.APM.Dto.Adx.Data;
using IF.Unity.UI.Input.Scripts;
using TMPro;

namespace Scenes.Grid.Scenes.Filter.Scripts
{
    public class ConsumableFilterOptionControl : InteractableControl
    {
        public TMP_Text Text;
        public ConsumableFilterOptionGridSpaceControl OptionGridSpace;
        public ConsumableFilterControl Parent;
        public IFilter<Span> Filter { get; set; }

        public ConsumableFilterOptionIncludeControl IncludeButton;
        public ConsumableFilterOptionRemoveControl RemoveButton;

        protected override bool ReleaseAfterSelect => true;

        protected override void Start()
        {
            // Parent and Filter must already be assigned; the panel's AddFilter does so right
            // after instantiating the option.
            if (Parent.IsFilterSet(Filter))
            {
                IncludeButton.Hide();
                RemoveButton.Show();
            }
            else
            {
                IncludeButton.Show();
                RemoveButton.Hide();
            }
        }

        public override void OnSelect()
        {
            // An already set filter returns here, so repeated selects don't reapply and resave it.
            if (Parent.IsFilterSet(Filter))
                return;

            Parent.SetFilter(Filter);
            IncludeButton.Hide();
            RemoveButton.Show();
        }

        public override void OnUnselect()
        {
            if (!Parent.IsFilterSet(Filter))
                return;

            Parent.SetFilter(Filter, false);
            IncludeButton.Show();
            RemoveButton.Hide();
        }

        public override void OnPrevious()
        {
            OptionGridSpace.OnPrevious();
        }

        public override void OnNext()
        {
            OptionGridSpace.OnNext();
        }
    }
}
