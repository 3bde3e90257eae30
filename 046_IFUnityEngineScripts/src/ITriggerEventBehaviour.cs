namespace IF.Unity.Engine.Scripts
{
    /// <summary>
    /// Marks a behaviour that reacts to trigger messages (with ITriggerEnterBehaviour / ITriggerExitBehaviour).
    /// </summary>
    public interface ITriggerEventBehaviour
    {
    }
}
