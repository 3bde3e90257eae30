namespace IF.Unity.Spatial.Scripts
{
    /// <summary>
    /// What a boarding asks of the passenger being carried.
    /// </summary>
    public readonly struct CarryPolicy
    {
        /// <summary>
        /// With false, only Check or Sever can release the passenger, never a trigger exit.
        /// </summary>
        public CarryPolicy(bool releaseOnTriggerExit)
        {
            ReleaseOnTriggerExit = releaseOnTriggerExit;
        }

        public bool ReleaseOnTriggerExit { get; }
    }
}
