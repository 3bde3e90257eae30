/*
 * Exposes the inspector-assigned GridMapProviderControl through GetCohortGridMap, which returns
 * the field as is, or null when it is unassigned.
 */
using IF.Unity.Engine.Scripts;

namespace Scenes.Grid.Scenes.Scripts.Cohort
{
    public class CohortGridMapProviderControl : StrictMonoBehaviour
    {
        public global::Scenes.Grid.Scripts.GridMapProviderControl DefaultGridMapProvider;
        public global::Scenes.Grid.Scripts.GridMapProviderControl GetCohortGridMap()
        {
            return DefaultGridMapProvider;
        }
    }
}
