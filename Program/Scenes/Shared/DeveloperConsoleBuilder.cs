using IF.Unity.UI.Console.Scripts;
using UnityEngine;
using UnityEngine.UI;

namespace Program.Scenes.Shared
{
    /// <summary>The developer console: a command line the scripts beside it add commands to, and what the last command wrote.</summary>
    public static class DeveloperConsoleBuilder
    {
        public static ConsoleApplicationControl Build(Transform canvas)
        {
            var console = DialogParts.Child(canvas, "DeveloperConsole", typeof(ConsoleApplicationControl)).GetComponent<ConsoleApplicationControl>();
            console.CommandInput = DialogParts.Child(console.transform, "Command", typeof(InputField)).GetComponent<InputField>();
            console.OutputText = DialogParts.Child(console.transform, "Output", typeof(Text)).GetComponent<Text>();
            return console;
        }
    }
}
