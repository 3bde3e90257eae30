/*
 * Hands a disposable to the behaviour's DisposeOnDestroy and returns the same instance, so the
 * call can end a chain.
 */
using System;

namespace IF.Unity.Engine.Scripts
{
    public static class DisposableExtensions
    {
        public static IDisposable DisposeWith(this IDisposable disposable, StrictMonoBehaviour behaviour)
        {
            behaviour.DisposeOnDestroy(disposable);
            return disposable;
        }
    }
}
