/*
 * Declares an empty internal class with no members or behaviour.
 */
namespace ToLibrary.UI.Scripts
{
    class FilteredInput
    {
    }
}
