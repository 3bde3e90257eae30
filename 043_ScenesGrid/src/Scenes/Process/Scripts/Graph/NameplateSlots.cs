using Scenes.Grid.Scenes.Process.Scripts.Phantom;

namespace Scenes.Grid.Scenes.Process.Scripts.Graph
{
    /// <summary>
    /// A label's face: which of a facility's tags one of its plaque slots shows. A slot shows its tag; when that is
    /// empty, the last of two or more slots shows the badge instead.
    /// </summary>
    public static class NameplateSlots
    {
        public static string TextFor(string[] tags, string badge, int slot, int slotCount)
        {
            // A slot past the end of the tags, or a null tag array, counts as empty.
            string shown = tags != null && slot < tags.Length ? PhantomPresentation.ShownTag(tags, slot) : null;
            if (!string.IsNullOrEmpty(shown))
            {
                return shown;
            }

            // The badge only fills the last slot, and only when there are at least two slots; e.g.
            // with 3 slots and 1 tag, slot 2 shows the badge and slot 1 stays empty.
            return slotCount >= 2 && slot == slotCount - 1 && !string.IsNullOrEmpty(badge) ? badge : string.Empty;
        }
    }
}
