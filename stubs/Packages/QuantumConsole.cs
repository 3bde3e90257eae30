// Stand-in for the QFSW Quantum Console asset (namespace QFSW.QC): the console's input line, its activation, and its
// commands. A command here is a public method marked [CommandDescription], named by the method, run on the first live
// object of its type (or statically). Keys are read through the legacy Input stand-in. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace QFSW.QC
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
    public sealed class CommandDescriptionAttribute : Attribute
    {
        public CommandDescriptionAttribute(string description) { Description = description; }
        public string Description { get; }
    }

    public sealed class CommandData
    {
        internal CommandData(MethodInfo method) { Method = method; }
        public MethodInfo Method { get; }
        public string CommandName => Method.Name;
    }

    public static class QuantumConsoleProcessor
    {
        private static List<CommandData> _commands;

        /// <summary>
        /// Lists as commands the public methods that carry CommandDescriptionAttribute, and caches
        /// the list after the first call. The package instead registers members marked with its
        /// Command attribute, where the description attribute only adds help text.
        /// </summary>
        public static IEnumerable<CommandData> GetAllCommands()
            => _commands ??= AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a == typeof(CommandDescriptionAttribute).Assembly
                            || a.GetReferencedAssemblies().Any(n => n.FullName == typeof(CommandDescriptionAttribute).Assembly.FullName))
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                .Where(m => m.GetCustomAttribute<CommandDescriptionAttribute>() != null)
                .Select(m => new CommandData(m)).ToList();

        /// <summary>Runs "name arg1 arg2 …"; returns what the command returned, or why it did not run.</summary>
        public static object InvokeCommand(string line)
        {
            var parts = (line ?? "").Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return null;
            var method = GetAllCommands().Select(c => c.Method)
                .FirstOrDefault(m => string.Equals(m.Name, parts[0], StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length <= parts.Length - 1 + m.GetParameters().Count(p => p.HasDefaultValue || p.ParameterType == typeof(string[])));
            if (method == null) throw new ArgumentException("No command " + parts[0]);
            var target = method.IsStatic ? null : UnityEngine.Object.FindObjectsByType(method.DeclaringType, FindObjectsSortMode.None).FirstOrDefault();
            if (!method.IsStatic && target == null) throw new InvalidOperationException("No live " + method.DeclaringType.Name + " for " + parts[0]);
            var ps = method.GetParameters();
            var args = new object[ps.Length];
            for (var i = 0; i < ps.Length; i++)
                args[i] = ps[i].ParameterType == typeof(string[]) ? parts.Skip(i + 1).ToArray()
                    : i + 1 < parts.Length ? Convert.ChangeType(parts[i + 1], ps[i].ParameterType, CultureInfo.InvariantCulture)
                    : ps[i].DefaultValue;
            return method.Invoke(target, args);
        }
    }

    public static class InputHelper
    {
        public static bool GetKey(KeyCode key) => Input.GetKey(key);
        public static bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
    }

    public class QuantumConsole : MonoBehaviour
    {
        public static QuantumConsole Instance { get; private set; }

        public bool IsActive { get; private set; }
        public string Input { get; private set; } = "";
        public List<string> Log { get; } = new List<string>();

        protected virtual void Awake() { if (Instance == null) Instance = this; }
        protected virtual void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>
        /// The shouldFocus argument is ignored here and only the active flag is set, since there is
        /// no input field. The package focuses its input field when shouldFocus is true.
        /// </summary>
        public void Activate(bool shouldFocus = true) => IsActive = true;
        public void Deactivate() => IsActive = false;
        public void ClearConsole() => Log.Clear();
        public void OverrideConsoleInput(string newInput, bool shouldFocus = true) => Input = newInput ?? "";

        /// <summary>Runs the input line as a command and clears it.</summary>
        public void InvokeCommand()
        {
            var line = Input;
            Input = "";
            Log.Add("> " + line);
            try
            {
                var result = QuantumConsoleProcessor.InvokeCommand(line);
                if (result != null) Log.Add(result.ToString());
            }
            catch (Exception e)
            {
                var inner = e is TargetInvocationException t && t.InnerException != null ? t.InnerException : e;
                Log.Add(inner.Message);
                Debug.LogWarning("[Quantum Console] " + inner.Message);
            }
        }
    }
}
