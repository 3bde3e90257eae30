/*
 * Contract for sending chat events to the browser and answering browser requests by numeric id.
 */
namespace IF.Unity.Chat.Scripts
{
    public interface IBrowserBridge
    {
        void DispatchToBrowser(ChatEvent chatEvent);
        void RespondToBrowser(int id, object result, string error = null);
    }
}
