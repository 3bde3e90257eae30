namespace IF.Unity.Engine.Scripts
{
    using System.Threading.Tasks;

    public abstract class StrictAsyncMonoBehaviour : StrictMonoBehaviour
    {
        /// <summary>
        /// async with no await compiles with a warning; Unity calls these by name and waits on
        /// nothing, so they return void and an exception in an override reaches Unity's log
        /// through its synchronization context.
        /// </summary>
        protected virtual async void Awake()
        {
        }

        protected virtual async void Start()
        {
        }
    }
}
