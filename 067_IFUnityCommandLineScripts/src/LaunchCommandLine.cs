using System;
using System.Collections.Generic;
using System.Linq;

namespace IF.Unity.CommandLine.Scripts
{
    /// <summary>A switch on the player's command line (e.g. <c>--unattended</c>); set when the line names it.</summary>
    public abstract class LaunchCommand
    {
        protected LaunchCommand(string name) => Name = name;

        public string Name { get; }

        public bool IsSet { get; internal set; }
    }

    /// <summary><c>--unattended</c>: no player is present, so nothing may wait on one.</summary>
    public class UnattendedCommand : LaunchCommand
    {
        public UnattendedCommand() : base("--unattended") { }
    }

    /// <summary>Reads the player's launch arguments into the commands it is given.</summary>
    public class LaunchCommandLine
    {
        private readonly IReadOnlyList<LaunchCommand> _commands;

        public LaunchCommandLine(params LaunchCommand[] commands) => _commands = commands;

        /// <summary>Parses <paramref name="args"/>, or the process's own command line when null.</summary>
        public void Parse(string[] args)
        {
            var given = args ?? System.Environment.GetCommandLineArgs().Skip(1).ToArray();
            foreach (var command in _commands)
                command.IsSet = given.Any(a => string.Equals(a, command.Name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
