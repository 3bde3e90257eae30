/*
 * Lets any component expose a settable text property, so text bindings can target it.
 */
namespace IF.Unity.UI.Binding.Scripts
{
    public interface ITMP_TextAlias
    {
        string text { get; set; }
    }
}
