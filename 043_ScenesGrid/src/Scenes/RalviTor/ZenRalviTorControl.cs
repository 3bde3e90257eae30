using IF.Unity.RalviTor.Scripts;

namespace Scenes.Grid.Scenes.RalviTor
{
    /// <summary>
    /// Empty subclass; it gives the Zen room its own component type, and all behaviour comes from
    /// GenericRalviTorControl.
    /// </summary>
    public class ZenRalviTorControl : GenericRalviTorControl
    {
    }
}
