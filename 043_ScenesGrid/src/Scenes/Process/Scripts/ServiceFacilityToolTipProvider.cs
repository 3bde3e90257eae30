/*
 * Adds nothing to FacilityToolTipProvider; it only gives service facilities their own type.
 */
namespace Scenes.Grid.Scenes.Process.Scripts
{
    public class ServiceFacilityToolTipProvider : FacilityToolTipProvider
    {
    }
}
