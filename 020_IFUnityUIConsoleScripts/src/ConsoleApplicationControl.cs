using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using IF.Unity.Engine.Scripts;
using McMaster.Extensions.CommandLineUtils;
using UnityEngine.UI;

namespace IF.Unity.UI.Console.Scripts
{
    /// <summary>
    /// The developer console: one command line that the scripts beside it add their commands to (in their Start);
    /// a line submitted in <see cref="CommandInput"/> runs, and what the command wrote shows in <see cref="OutputText"/>.
    /// </summary>
    public class ConsoleApplicationControl : StrictMonoBehaviour
    {
        public InputField CommandInput;
        public Text OutputText;

        private readonly StringWriter _out = new StringWriter();
        private CommandLineApplication _application;

        public CommandLineApplication Application => _application ??= new CommandLineApplication(new WriterConsole(_out));

        protected override void OnEnable()
        {
            base.OnEnable();
            if (CommandInput != null) CommandInput.onSubmit.AddListener(Submit);
        }

        protected override void OnDisable()
        {
            if (CommandInput != null) CommandInput.onSubmit.RemoveListener(Submit);
            base.OnDisable();
        }

        private async void Submit(string line) => await ExecuteAsync(line);

        /// <summary>Runs one command line; returns the command's exit code, 1 when the line does not parse.</summary>
        public async Task<int> ExecuteAsync(string line)
        {
            _out.GetStringBuilder().Clear();
            int result;
            try
            {
                result = await Application.ExecuteAsync((line ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries), CancellationToken);
            }
            catch (CommandParsingException e)
            {
                _out.WriteLine(e.Message);
                result = 1;
            }
            if (OutputText != null) OutputText.text = _out.ToString().TrimEnd();
            return result;
        }

        private sealed class WriterConsole : IConsole
        {
            public WriterConsole(TextWriter writer) { Out = writer; }
            public TextWriter Out { get; }
            public TextWriter Error => Out;
            public TextReader In => TextReader.Null;
            public bool IsInputRedirected => true;
            public bool IsOutputRedirected => true;
            public bool IsErrorRedirected => true;
            public ConsoleColor ForegroundColor { get; set; }
            public ConsoleColor BackgroundColor { get; set; }
            public event ConsoleCancelEventHandler CancelKeyPress { add { } remove { } }
            public void ResetColor() { }
        }
    }

    public static class CommandLineApplicationExtensions
    {
        /// <summary>The sub-command <paramref name="name"/> (made when missing), configured by <paramref name="configure"/>.</summary>
        public static CommandLineApplication ChildCommand(this CommandLineApplication parent, string name, Action<CommandLineApplication> configure)
        {
            var child = parent.Commands.FirstOrDefault(c => c.Name == name) ?? parent.Command(name, _ => { });
            configure(child);
            return child;
        }
    }
}
