/*
 * Declares OnValidate, which Unity calls when inspector values load or change.
 */
namespace IF.Unity.Engine.Scripts
{
    public interface IValidateBehaviour
    {
        void OnValidate();
    }
}
