// The console player's commands: what a person would do with mouse and keyboard, and `show` for
// what the screen would show.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Player
{
    public static class PlayerHost
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        private static List<GameObject> _numbered = new();
        private static bool _registered;

        /// <summary>Starts the player afresh at MainMenu, as a new run of the built game.</summary>
        public static void Boot()
        {
            Engine.Reset();
            if (!_registered)
            {
                Scenes.Register();
                _registered = true;
            }

            Application.version = typeof(PlayerHost).Assembly.GetName().Version?.ToString(3);
            Engine.RunInitializers(new[] { typeof(DB.SendGameData.GameController).Assembly }, false);
            SceneManager.LoadScene("MainMenu");
            Engine.Frame();
        }

        /// <summary>Runs frames in real time for the given seconds.</summary>
        public static void RunFor(double seconds) => RunUntil(() => false, seconds);

        /// <summary>Runs frames until the condition holds or the time runs out; true when it held.</summary>
        public static bool RunUntil(Func<bool> condition, double timeoutSeconds)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < timeoutSeconds)
            {
                Engine.Frame();
                if (condition()) return true;
                Thread.Sleep(2);
            }

            return condition();
        }

        /// <summary>Runs a command; a `wait` runs its frames before returning.</summary>
        public static string Command(string line)
        {
            var output = new StringBuilder();
            var wait = Execute(line, output);
            if (wait > 0) RunFor(wait);
            return output.ToString();
        }

        /// <summary>Runs a command and prints what it shows; returns the seconds that a `wait` asks for.</summary>
        public static double Execute(string line)
        {
            var output = new StringBuilder();
            var wait = Execute(line, output);
            if (output.Length > 0) Console.Write(output);
            return wait;
        }

        private static double Execute(string line, StringBuilder output)
        {
            var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return 0;
            var verb = parts[0].ToLowerInvariant();
            var rest = parts.Length > 1 ? parts[1].Trim() : "";
            try
            {
                switch (verb)
                {
                    case "show":
                        Show(rest, output);
                        break;
                    case "click":
                        Click(Resolve(rest), output);
                        break;
                    case "drag":
                        var targets = Tokens(rest);
                        if (targets.Count != 2) throw new ArgumentException("drag <object> <target>");
                        Drag(Resolve(targets[0]), Resolve(targets[1]), output);
                        break;
                    case "hover":
                        Pointer(Resolve(rest), "OnMouseEnter", EventTriggerType.PointerEnter, output);
                        break;
                    case "unhover":
                        Pointer(Resolve(rest), "OnMouseExit", EventTriggerType.PointerExit, output);
                        break;
                    case "key":
                        var keyArgs = Tokens(rest);
                        var key = Enum.Parse<KeyCode>(keyArgs[0], true);
                        Input.Press(key, keyArgs.Count > 1 ? float.Parse(keyArgs[1], Invariant) : 0.1f);
                        break;
                    case "type":
                        var typeArgs = rest.StartsWith('"') ? Tokens(rest) : rest.Split(' ', 2).ToList();
                        var field = Resolve(typeArgs[0]).GetComponent<TMP_InputField>() ??
                                    throw new ArgumentException($"{typeArgs[0]} is not an input field");
                        field.text = typeArgs.Count > 1 ? typeArgs[1] : "";
                        break;
                    case "set":
                        var setArgs = Tokens(rest);
                        Set(Resolve(setArgs[0]), setArgs[1]);
                        break;
                    case "wait":
                        return double.Parse(rest, Invariant);
                    case "scene":
                        SceneManager.LoadScene(rest);
                        break;
                    case "quit":
                        Application.Quit();
                        break;
                    default:
                        output.AppendLine($"unknown command '{verb}': show, click, drag, hover, unhover, key, type, set, wait, scene, quit");
                        break;
                }
            }
            catch (Exception e) when (e is ArgumentException or FormatException or IndexOutOfRangeException)
            {
                output.AppendLine(e.Message);
            }

            return 0;
        }

        private static List<string> Tokens(string text)
        {
            var tokens = new List<string>();
            var current = new StringBuilder();
            var quoted = false;
            foreach (var c in text)
            {
                if (c == '"') quoted = !quoted;
                else if (c == ' ' && !quoted)
                {
                    if (current.Length > 0) tokens.Add(current.ToString());
                    current.Clear();
                }
                else current.Append(c);
            }

            if (current.Length > 0) tokens.Add(current.ToString());
            return tokens;
        }

        /// <summary>An object by its number in the last `show`, its path (from the root, or its last parts), or its name.</summary>
        public static GameObject Resolve(string spec)
        {
            spec = spec.Trim().Trim('"');
            if (int.TryParse(spec, out var number) && number >= 1 && number <= _numbered.Count && _numbered[number - 1])
                return _numbered[number - 1];
            var all = Engine.SceneObjects(true).ToList();
            var found = all.FirstOrDefault(g => PathOf(g) == spec.TrimStart('/'))
                        ?? (spec.Contains('/') ? all.FirstOrDefault(g => ("/" + PathOf(g)).EndsWith("/" + spec)) : null)
                        ?? all.FirstOrDefault(g => g.name == spec && g.activeInHierarchy)
                        ?? all.FirstOrDefault(g => g.name == spec);
            return found ?? throw new ArgumentException($"no object '{spec}'");
        }

        private static string PathOf(GameObject go) =>
            go.transform.parent == null ? go.name : PathOf(go.transform.parent.gameObject) + "/" + go.name;

        private static void Send(GameObject target, string message)
        {
            foreach (var mb in target.GetComponents<MonoBehaviour>()) Engine.Call(mb, message);
        }

        private static bool HasCollider(GameObject target) =>
            target.GetComponents<Collider2D>().Any(c => c.enabled);

        private static void Click(GameObject target, StringBuilder output)
        {
            if (!target.activeInHierarchy)
            {
                output.AppendLine($"{target.name} is not shown");
                return;
            }

            var trigger = target.GetComponent<EventTrigger>();
            // A selectable gets the click here even if another UI element covers it, whereas
            // Unity's EventSystem sends pointer events only to the topmost raycast target under
            // the pointer.
            if (target.GetComponent<Selectable>() is { } selectable)
            {
                if (!selectable.interactable)
                {
                    output.AppendLine($"{target.name} is not interactable");
                    return;
                }

                trigger?.Fire(EventTriggerType.PointerDown);
                trigger?.Fire(EventTriggerType.PointerUp);
                trigger?.Fire(EventTriggerType.PointerClick);
                (selectable as Button)?.onClick.Invoke();
                return;
            }

            if (!HasCollider(target))
            {
                if (trigger == null) output.AppendLine($"{target.name} takes no clicks");
                trigger?.Fire(EventTriggerType.PointerDown);
                trigger?.Fire(EventTriggerType.PointerUp);
                trigger?.Fire(EventTriggerType.PointerClick);
                return;
            }

            // Unity sends these mouse messages only to the collider that a camera raycast hits
            // first; here they go straight to the target, whatever lies in front of it, with one
            // frame between press and release.
            Input.mousePosition = target.transform.position;
            Send(target, "OnMouseDown");
            trigger?.Fire(EventTriggerType.PointerDown);
            Engine.Frame();
            if (!target) return;
            Send(target, "OnMouseUp");
            Send(target, "OnMouseUpAsButton");
            trigger?.Fire(EventTriggerType.PointerUp);
            trigger?.Fire(EventTriggerType.PointerClick);
        }

        private static void Drag(GameObject target, GameObject onto, StringBuilder output)
        {
            if (!target.activeInHierarchy || !HasCollider(target))
            {
                output.AppendLine($"{target.name} can't be dragged");
                return;
            }

            var from = target.transform.position;
            var to = onto.transform.position;
            Input.mousePosition = from;
            Send(target, "OnMouseDown");
            // Unity sends OnMouseDrag every frame while the button is held; here the pointer moves
            // in five steps, one per frame, and each OnMouseDrag sees the new position.
            for (var i = 1; i <= 5; i++)
            {
                Engine.Frame();
                Input.mousePosition = Vector3.Lerp(from, to, i / 5f);
                if (target) Send(target, "OnMouseDrag");
            }

            if (target) Send(target, "OnMouseUp");
        }

        private static void Pointer(GameObject target, string message, EventTriggerType type, StringBuilder output)
        {
            if (!target.activeInHierarchy)
            {
                output.AppendLine($"{target.name} is not shown");
                return;
            }

            Input.mousePosition = target.transform.position;
            // Unity sends OnMouseEnter and OnMouseExit as the pointer crosses a collider under a
            // raycast; here they are sent at once to any target with an enabled collider.
            if (HasCollider(target)) Send(target, message);
            target.GetComponent<EventTrigger>()?.Fire(type);
        }

        private static void Set(GameObject target, string value)
        {
            if (target.GetComponent<Slider>() is { } slider) slider.value = float.Parse(value, Invariant);
            else if (target.GetComponent<Dropdown>() is { } dropdown) dropdown.value = int.Parse(value, Invariant);
            else if (target.GetComponent<TMP_Dropdown>() is { } tmpDropdown) tmpDropdown.value = int.Parse(value, Invariant);
            else throw new ArgumentException($"{target.name} is neither a slider nor a dropdown");
        }

        // ---- show ----

        private static void Show(string spec, StringBuilder output)
        {
            var all = spec == "all";
            var roots = spec.Length == 0 || all
                ? Engine.SceneRoots.Select(r => r.gameObject).ToList()
                : new List<GameObject> { Resolve(spec) };
            _numbered = Engine.SceneObjects(true).ToList();
            var mixer = Scenes.Mixer ? string.Join(", ", Scenes.Mixer.Values.Select(v => $"{v.Key} {v.Value:0.##} dB")) : "";
            output.AppendLine($"scene {SceneManager.GetActiveScene().name}, screen {Screen.width}x{Screen.height}" +
                              (mixer.Length > 0 ? $", mixer {mixer}" : ""));
            foreach (var root in roots) ShowTree(root, 0, all || spec.Length > 0 && root.activeInHierarchy == false, output);
        }

        private static void ShowTree(GameObject go, int depth, bool includeInactive, StringBuilder output)
        {
            if (!go.activeInHierarchy && !includeInactive) return;
            var number = _numbered.IndexOf(go) + 1;
            var p = go.transform.position;
            output.Append(' ', depth * 2).Append($"{number} {go.name}");
            if (!go.activeSelf) output.Append(" (inactive)");
            output.Append($" @({p.x:0},{p.y:0})");
            foreach (var c in go.GetComponents<Component>())
            {
                var d = Describe(c);
                if (d != null) output.Append(' ').Append(d);
            }

            output.AppendLine();
            foreach (Transform child in go.transform) ShowTree(child.gameObject, depth + 1, includeInactive, output);
        }

        private static string Describe(Component c)
        {
            static string Sprite(Sprite s) => s ? s.name : "none";
            return c switch
            {
                TMP_Text t => t.enabled ? $"\"{t.text}\"" : "(text hidden)",
                Text t => $"\"{t.text}\"",
                Image i => i.enabled ? $"image:{Sprite(i.sprite)}" + (i.fillAmount < 1f ? $" fill:{i.fillAmount:0.00}" : "") + (i.color != Color.white ? $" tint:{i.color}" : "") : "(image hidden)",
                RawImage r => $"texture:{(r.texture ? r.texture.name : "none")}",
                SpriteRenderer s => s.enabled ? $"sprite:{Sprite(s.sprite)}" : "(sprite hidden)",
                Button b => b.interactable ? "[button]" : "[button, not interactable]",
                TMP_InputField f => $"[input \"{f.displayText}\"]",
                Slider s => $"[slider {s.value.ToString("0.##", Invariant)}]",
                Dropdown d => $"[dropdown {d.value}{(d.value >= 0 && d.value < d.options.Count ? " " + d.options[d.value].text : "")}]",
                TMP_Dropdown d => $"[dropdown {d.value}]",
                Collider2D col => col.enabled ? "[clickable]" : null,
                Animator a => "[animator " + string.Join(", ", a.Parameters.Select(x => $"{x.Key}={x.Value}")) + "]",
                Behaviour b when b.GetType().Assembly != typeof(Component).Assembly =>
                    b.enabled ? $"<{b.GetType().Name}>" : $"<{b.GetType().Name} disabled>",
                _ => null
            };
        }
    }
}
