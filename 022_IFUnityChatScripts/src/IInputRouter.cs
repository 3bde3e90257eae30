/*
 * Contract that routes chat text, optional images, interrupts and image attach or remove requests
 * onward.
 */
using System.Threading.Tasks;

namespace IF.Unity.Chat.Scripts
{
    public interface IInputRouter
    {
        Task RouteAsync(string text);
        Task RouteAsync(string text, string[] images);
        void Interrupt();
        void AttachImageFromPaste(string base64Png);
        void RemoveImage(string imageId);
    }
}
