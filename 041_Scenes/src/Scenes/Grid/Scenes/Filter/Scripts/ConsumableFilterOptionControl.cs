/*
 * One option entry in the filter grid. It toggles its filter through the parent panel and swaps
 * the include and remove buttons to match. Start sets the buttons from the parent's current state.
 * OnSelect only sets and OnUnselect only clears, each returning early when already in that state.
 * Previous and next input is forwarded to the grid space for scrolling.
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

        public ConsumableFilterOptionIncludeControl IncludeButton;
        public ConsumableFilterOptionRemoveControl RemoveButton;
        public IFilter<Span> Filter { get; set; }

        protected override bool ReleaseAfterSelect => true;

        /// <summary>
        /// Parent and Filter must already be assigned here, as AddFilter does right after
        /// instantiating the option.
        /// </summary>
        protected override void Start()
        {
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

        protected override void Update()
        {
        }

        public override void OnSelect()
        {
            // Returning early avoids another SetFilter call, which would update and save the
            // filters again.
            if (Parent.IsFilterSet(Filter))
            {
                return;
            }

            Parent.SetFilter(Filter);

            IncludeButton.Hide();
            RemoveButton.Show();
        }

        public override void OnUnselect()
        {
            if (!Parent.IsFilterSet(Filter))
            {
                return;
            }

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
