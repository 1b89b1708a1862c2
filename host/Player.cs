// The player's steps, as the host reads them: clicks, typing, toggles, choices in a list, waiting, and `look`,
// which prints the screen as text (the active objects with their texts).
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Summon3D.Host
{
    public static class Player
    {
        /// <summary>Carries out one step; false for `quit`.</summary>
        public static bool Do(string line)
        {
            // At most three parts: the verb, an object path, and the rest of the line as one
            // argument that keeps its spaces, so `type Form/Name hello world` types "hello world"
            // and a path can hold no space.
            string[] parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            // Empty lines and lines starting with # are skipped without an echo and keep the loop
            // going, so a script of steps can carry notes.
            if (parts.Length == 0 || parts[0].StartsWith("#")) return true;
            Console.WriteLine("> " + line.Trim());
            string verb = parts[0];
            string path = parts.Length > 1 ? parts[1] : "";
            string arg = parts.Length > 2 ? parts[2] : "";
            switch (verb)
            {
                case "quit":
                    return false;
                case "wait":
                    // The invariant culture makes "0.5" parse the same way on any machine; the
                    // frames then run in real time for that long, and an amount that does not
                    // parse runs no frames.
                    if (float.TryParse(path, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds)) Engine.RunFor(seconds);
                    else Console.WriteLine($"(cannot wait {path})");
                    return true;
                case "look":
                    Console.Write(Look());
                    return true;
            }
            // quit, wait and look have already returned, so every other verb needs an object,
            // looked up by its hierarchy path; GameObject.Find in Unity finds only active objects,
            // hence the message.
            GameObject target = GameObject.Find(path);
            if (target == null)
            {
                Console.WriteLine($"(no active object {path})");
                return true;
            }
            switch (verb)
            {
                // A case matches only when the object has the component its verb needs; an unknown
                // verb, or a known one on the wrong kind of object (`click` on a plain label),
                // ends in the default message.
                case "type" when target.GetComponent<TMP_InputField>() is TMP_InputField input:
                    input.text = arg;
                    break;
                case "click" when target.GetComponent<Button>() is Button button:
                    // A disabled button is reported and left alone rather than invoked, as the
                    // player could not press it.
                    if (button.interactable) button.onClick.Invoke();
                    else Console.WriteLine($"({path} is not interactable)");
                    break;
                case "toggle" when target.GetComponent<Toggle>() is Toggle toggle:
                    // Only the exact word "on" turns the toggle on; "On", "yes" or no argument all
                    // turn it off.
                    toggle.isOn = arg == "on";
                    break;
                // The argument is the option's index, not its text; a non-number falls to the
                // default message, and a number is set as given.
                case "select" when target.GetComponent<TMP_Dropdown>() is TMP_Dropdown dropdown && int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out int index):
                    dropdown.value = index;
                    break;
                default:
                    Console.WriteLine($"(cannot {verb} {path})");
                    break;
            }
            return true;
        }

        /// <summary>The screen as text: every active object that shows something, indented under its parents.</summary>
        public static string Look()
        {
            var screen = new StringBuilder();
            foreach (GameObject root in Engine.Roots.Where(r => r.activeInHierarchy)) Print(root, 0, screen);
            return screen.ToString();
        }

        private static void Print(GameObject go, int depth, StringBuilder screen)
        {
            // Children print into their own buffer first, so the parent's line is left out only
            // when neither it nor anything under it shows something; an empty "Canvas" holding a
            // button still prints, with the button indented below it.
            var below = new StringBuilder();
            foreach (Transform child in go.transform)
            {
                if (child.gameObject.activeInHierarchy) Print(child.gameObject, depth + 1, below);
            }
            string shown = Describe(go);
            if (shown.Length == 0 && below.Length == 0) return;
            screen.Append(' ', depth * 2).Append(go.name).Append(shown).AppendLine();
            screen.Append(below);
        }

        private static string Describe(GameObject go)
        {
            var text = new StringBuilder();
            // Labels with empty text are left out, while an input field is shown even when it is
            // empty.
            if (go.GetComponent<TMP_Text>() is TMP_Text label && label.text.Length > 0) text.Append($" \"{label.text}\"");
            if (go.GetComponent<Text>() is Text legacy && legacy.text.Length > 0) text.Append($" \"{legacy.text}\"");
            if (go.GetComponent<TMP_InputField>() is TMP_InputField input) text.Append($" [input \"{input.text}\"]");
            if (go.GetComponent<Button>() is Button button) text.Append(button.interactable ? " [button]" : " [button, disabled]");
            if (go.GetComponent<Toggle>() is Toggle toggle) text.Append(toggle.isOn ? " [toggle on]" : " [toggle off]");
            if (go.GetComponent<TMP_Dropdown>() is TMP_Dropdown list && list.options.Count > 0)
                text.Append($" [list {list.value}: \"{list.options[list.value].text}\" of {list.options.Count}]");
            if (go.GetComponent<Image>() is Image image && image.enabled && image.sprite != null) text.Append($" [image {image.sprite.name}]");
            if (go.GetComponent<SpriteRenderer>() is SpriteRenderer art && art.enabled && art.sprite != null) text.Append($" [sprite {art.sprite.name}]");
            return text.ToString();
        }
    }
}
