using UnityEngine;

namespace IF.Unity.Engine.Scripts
{
    /// <summary>
    ///     The base class for each behaviour that helps enforce useful idioms and good logging principles
    /// </summary>
    public abstract class StrictMonoBehaviour : BaseMonoBehaviour
    {
        #region Debugging

        /// <summary>
        /// The header groups the Comment field under "Debugging" in the Inspector.
        /// </summary>
        [Header("Debugging")]

        /// <summary>
        /// For writers to leave important comments and help debuggers
        /// </summary>
        public string Comment;

        #endregion

        /// <summary>
        /// Virtual so subclasses override and call base rather than hiding the Unity message.
        /// </summary>
        protected virtual void Awake()
        {

        }

        protected virtual void Start()
        {

        }
    }
}
