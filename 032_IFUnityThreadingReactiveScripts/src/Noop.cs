/*
 * Exposes a shared memberless instance through the static Instance field.
 */
namespace IF.Unity.Threading.Reactive.Scripts
{
    public sealed class Noop
    {
        public static readonly Noop Instance = new Noop();
    }
}
