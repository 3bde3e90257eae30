/*
 * Abstract component whose subclasses open the chat tab asynchronously.
 */
using System.Threading.Tasks;
using IF.Unity.Engine.Scripts;

namespace IF.Unity.Chat.Scripts
{
    public abstract class ChatSurfaceLauncher : StrictMonoBehaviour
    {
        public abstract Task OpenChatTabAsync();
    }
}
