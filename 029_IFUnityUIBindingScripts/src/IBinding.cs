/*
 * Contract for a disposable binding that receives content values through Next.
 */
using System;

namespace IF.Unity.UI.Binding.Scripts
{
    public interface IBinding<TContent> : IDisposable
    {
        void Next(TContent content);
    }
}
