using System;
using System.Threading;
using UnityEngine;

namespace IF.Unity.Engine.Scripts
{
    /// <summary>
    /// The root of the project's behaviours: overridable Unity messages, and clean-up tied to destruction.
    /// </summary>
    /// <remarks>
    /// Clean-up hangs on the engine's destroy token rather than on this OnDestroy, so a subclass that hides or
    /// does not call the base OnDestroy still releases what it registered.
    /// </remarks>
    public abstract class BaseMonoBehaviour : MonoBehaviour
    {
        /// <summary>Enabled, active in the hierarchy and not destroyed.</summary>
        public bool EnabledEx => this != null && isActiveAndEnabled;

        /// <summary>Cancelled when this behaviour is destroyed.</summary>
        public CancellationToken CancellationToken => destroyCancellationToken;

        /// <summary>Disposes the object when this behaviour is destroyed (at once if it already was).</summary>
        public void DisposeOnDestroy(IDisposable disposable)
        {
            if (disposable == null) return;
            destroyCancellationToken.Register(disposable.Dispose);
        }

        protected virtual void OnEnable()
        {
        }

        protected virtual void OnDisable()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual void Update()
        {
        }

        protected virtual void LateUpdate()
        {
        }
    }
}
