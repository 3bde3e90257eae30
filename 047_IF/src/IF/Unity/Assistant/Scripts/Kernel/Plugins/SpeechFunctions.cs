/*
 * Kernel functions that let the model stop, mute, unmute or reset the assistant. Each one gets the
 * AssistantController from kernel services and passes its action through RunUiSafe.
 */
using System.ComponentModel;
using IF.Unity.Assistant.Scripts.Kernel.Attributes;
using IF.Unity.Threading.Tasks.Scripts;
using Microsoft.SemanticKernel;

namespace IF.Unity.Assistant.Scripts.Kernel.Plugins;

[ExecuteWhileSpeaking]
public class SpeechFunctions
{
    [KernelFunction]
    [Description("Stops the assist from speaking")]
    public void Stop([FromKernelServices] AssistantController controller)
    {
        // Passes a lambda over the controller to RunUiSafe. The method returns void, so the model
        // gets no result back.
        controller.RunUiSafe(c => c.Stop());
    }

    [KernelFunction]
    [Description(
        "Mutes the assist from speaking and prevents it from being able to speak and provide responses")]
    public void Mute([FromKernelServices] AssistantController controller)
    {
        controller.RunUiSafe(c => c.Mute());
    }

    [KernelFunction]
    [Description("Unmutes the assistant so that it can speak and provide responses")]
    public void Unmute([FromKernelServices] AssistantController controller)
    {
        controller.RunUiSafe(c => c.Unmute());
    }

    [KernelFunction]
    [Description("Starts a new chat session and removes all prior conversation data")]
    public void StartNewSession([FromKernelServices] AssistantController controller)
    {
        // The description tells the model that prior conversation is removed; the function itself
        // only forwards the call to the controller.
        controller.RunUiSafe(c => c.StartNewSession());
    }
}
