// Stand-in for the input devices and the screen: lines on standard input drive the program
// (key <name>, click <object path>, tap <object path>, type <object path> <text> (a field's text, a dropdown's option,
// a slider's value), show, quit).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace UnityEngine.StandIn
{
    public static class ConsoleInput
    {
        private static readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();
        /// <summary>The pressed buttons and how many more frames each stays down.</summary>
        private static readonly Dictionary<ButtonControl, int> Held = new Dictionary<ButtonControl, int>();

        /// <summary>Commands other stand-ins add (e.g. "chat" by the chat page): name → run(rest of the line) → what it printed.</summary>
        public static readonly Dictionary<string, Func<string, string>> Commands = new Dictionary<string, Func<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Reads standard input on a background thread; each frame runs the lines that arrived.</summary>
        public static void Attach(TextReader input)
        {
            var reader = new Thread(() =>
            {
                string line;
                while ((line = input.ReadLine()) != null) Lines.Enqueue(line);
            }) { IsBackground = true, Name = "stdin" };
            reader.Start();
            Engine.BeforeFrame += Pump;
        }

        private static void Pump()
        {
            foreach (var (key, frames) in Held.ToList())
                if (frames > 1) Held[key] = frames - 1;
                else { key.Release(); Held.Remove(key); }
            while (Lines.TryDequeue(out var line)) Console.WriteLine(Execute(line));
        }

        /// <summary>Runs one command and returns what it printed.</summary>
        public static string Execute(string line)
        {
            var parts = (line ?? "").Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return "";
            switch (parts[0].ToLowerInvariant())
            {
                case "quit":
                    Application.Quit();
                    return "quitting";
                case "show":
                    return Show();
                case "key" when parts.Length > 1:
                    var key = Keyboard.current.FindKey(parts[1]);
                    if (key == null) return "no key " + parts[1];
                    key.Press();
                    Held[key] = parts.Length > 2 && int.TryParse(parts[2], out var frames) ? frames : 1;
                    return "pressed " + key.name;
                case "click" when parts.Length > 1:
                    return Click(string.Join(" ", parts.Skip(1)));
                case "tap" when parts.Length > 1:
                    return Tap(string.Join(" ", parts.Skip(1)));
                case "type" when parts.Length > 2:
                    return Type(parts[1], parts[2]);
                case var name when Commands.TryGetValue(name, out var run):
                    return run(line.Trim().Substring(name.Length).Trim());
                default:
                    return "commands: key <name> [frames] | click <object path> | tap <object path> | type <object path> <text> | show | quit";
            }
        }

        /// <summary>An active object by its path from the scene root ("Canvas/Panel/OK") or, failing that, its name.</summary>
        public static GameObject Find(string path)
        {
            var all = Engine.AllGameObjects(false).ToList();
            return all.FirstOrDefault(g => Engine.PathOf(g) == path.Trim('/'))
                   ?? all.FirstOrDefault(g => Engine.PathOf(g).EndsWith("/" + path.Trim('/')))
                   ?? all.FirstOrDefault(g => g.name == path);
        }

        private static string Click(string path)
        {
            var go = Find(path);
            if (go == null) return "no active object " + path;
            var target = ExecuteEvents.GetEventHandler<IPointerClickHandler>(go)
                         ?? go.GetComponentsInChildren<Selectable>().Select(s => s.gameObject).FirstOrDefault()
                         ?? ExecuteEvents.GetEventHandler<IPointerDownHandler>(go);
            if (target == null) return "nothing to click at " + path;
            // The pointer events go straight to the object found by its path, with no raycast. An
            // object hidden under another panel, or off the screen, is still clicked. A real click
            // through Unity's EventSystem reaches only the topmost object under the pointer.
            var data = new PointerEventData(EventSystem.current) { pointerPress = target, pointerClick = target, pointerEnter = target };
            if (EventSystem.current != null) EventSystem.current.PointerOver = target;
            ExecuteEvents.Execute(target, data, ExecuteEvents.pointerEnterHandler);
            ExecuteEvents.Execute(target, data, ExecuteEvents.pointerDownHandler);
            ExecuteEvents.Execute(target, data, ExecuteEvents.pointerUpHandler);
            ExecuteEvents.Execute(target, data, ExecuteEvents.pointerClickHandler);
            return "clicked " + Engine.PathOf(target);
        }

        /// <summary>Points the mouse at an object in the world (as the main camera sees it) and presses the left button for a frame.</summary>
        private static string Tap(string path)
        {
            var go = Find(path);
            if (go == null) return "no active object " + path;
            var collider = go.GetComponentInChildren<Collider>();
            var screen = Camera.main == null ? Vector3.zero : Camera.main.WorldToScreenPoint(collider != null ? collider.bounds.center : go.transform.position);
            if (screen.z <= 0f || Mouse.current == null) return "not in view " + path;
            Mouse.current.position.Set(screen);
            Mouse.current.leftButton.Press();
            Held[Mouse.current.leftButton] = 1;
            return "tapped " + Engine.PathOf(go);
        }

        private static string Type(string path, string text)
        {
            var go = Find(path);
            if (go == null) return "no active object " + path;
            var tmp = go.GetComponentInChildren<TMP_InputField>();
            if (tmp != null)
            {
                tmp.ActivateInputField();
                // The whole text is set in one assignment. The field's value-changed event fires
                // once for it, not once per character as it would when a user types.
                tmp.text = text;
                tmp.OnSubmit(new BaseEventData(EventSystem.current));
                return "typed into " + Engine.PathOf(tmp.gameObject);
            }
            var field = go.GetComponentInChildren<InputField>();
            if (field == null) return Choose(go, path, text);
            field.ActivateInputField();
            field.text = text;
            field.OnSubmit(new BaseEventData(EventSystem.current));
            return "typed into " + Engine.PathOf(field.gameObject);
        }

        /// <summary>A dropdown's option picked by its text, or a slider dragged to a value: the change event fires as the user's does.</summary>
        private static string Choose(GameObject go, string path, string text)
        {
            var tmp = go.GetComponentInChildren<TMP_Dropdown>();
            var dropdown = go.GetComponentInChildren<Dropdown>();
            var slider = go.GetComponentInChildren<Slider>();
            var control = (Selectable)tmp ?? (Selectable)dropdown ?? slider;
            if (control == null) return "no input field, dropdown or slider at " + path;
            if (!control.IsInteractable()) return Engine.PathOf(control.gameObject) + " is disabled";
            var options = tmp != null ? tmp.options.Select(o => o.text).ToList() : dropdown?.options.Select(o => o.text).ToList();
            if (options != null)
            {
                var index = options.FindIndex(o => string.Equals(o, text, StringComparison.OrdinalIgnoreCase));
                if (index < 0) return "no option " + text + " (options: " + string.Join(", ", options) + ")";
                if (tmp != null) { tmp.value = index; tmp.Hide(); } else dropdown.value = index;
                return "chose " + options[index] + " in " + Engine.PathOf(tmp != null ? tmp.gameObject : dropdown.gameObject);
            }
            if (!float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value))
                return "not a number: " + text;
            slider.value = value;
            return $"set {Engine.PathOf(slider.gameObject)} to {slider.value:0.##}";
        }

        /// <summary>The active objects of the loaded scenes with what they show: the stand-in for looking at the screen.</summary>
        public static string Show()
        {
            var sb = new StringBuilder();
            foreach (var scene in Engine.Loaded.Append(Engine.DontDestroyScene))
            {
                sb.AppendLine("scene " + (string.IsNullOrEmpty(scene.Path) ? scene.Name : scene.Path));
                foreach (var root in scene.Roots.ToList()) Describe(root, 1, sb);
            }
            return sb.ToString().TrimEnd();
        }

        private static void Describe(GameObject go, int depth, StringBuilder sb)
        {
            // An inactive object, or one scaled to nothing, shows nothing.
            var scale = go.transform.localScale;
            if (!go.activeInHierarchy || Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z)) < 0.01f) return;
            var seen = new List<string>();
            foreach (var c in go.Components)
            {
                switch (c)
                {
                    case TMP_InputField f: seen.Add($"[input \"{f.text}\"]"); break;
                    case InputField f: seen.Add($"[input \"{f.text}\"]"); break;
                    case TMP_Text t when t.isActiveAndEnabled && t.text.Length > 0: seen.Add($"\"{t.GetParsedText()}\""); break;
                    case Text t when t.isActiveAndEnabled && t.text.Length > 0: seen.Add($"\"{t.text}\""); break;
                    case Toggle t: seen.Add(t.isOn ? "[x]" : "[ ]"); break;
                    case Slider s: seen.Add($"[slider {s.value:0.##}]"); break;
                    case TMP_Dropdown d: seen.Add($"[dropdown {(d.options.Count > d.value ? d.options[d.value].text : "")}{(d.IsExpanded ? ": " + string.Join(" | ", d.options.Select(o => o.text)) : "")}]"); break;
                    case Button b: seen.Add(b.IsInteractable() ? "[button]" : "[button disabled]"); break;
                }
            }
            sb.Append(' ', depth * 2).Append(go.name);
            if (seen.Count > 0) sb.Append(' ').Append(string.Join(" ", seen));
            sb.AppendLine();
            foreach (Transform child in go.transform) Describe(child.gameObject, depth + 1, sb);
        }
    }
}
