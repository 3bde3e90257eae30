namespace IF.Unity.Engine.Scripts
{
    using System.Threading.Tasks;

    public abstract class StrictAsyncMonoBehaviour : StrictMonoBehaviour
    {
        /// <summary>
        /// async with no await compiles with a warning; Unity calls these by name and does not wait
        /// on the returned task.
        /// </summary>
        protected virtual async Task Awake()
        {
        }

        protected virtual async Task Start()
        {
        }
    }
}
