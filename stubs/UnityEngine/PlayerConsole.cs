// Stand-in for the Unity engine (the host program, which is not rebuilt): the player's console, which
// stands in for screen, mouse and keyboard. One typed command a line, read between frames:
//   list [path]            the active objects (under path) with their widgets' texts and states
//   click <path>           click the button or toggle at path (refused when inactive, not interactable or covered)
//   type <path> <text>     type text into the input field at path (replacing its text) and end the edit
//   pick <path> <entry>    open the dropdown at path by its first button, then click its entry of that name
//   key <KeyCode>          press a key for the next frame (Return, KeypadEnter, Mouse0 …)
//   frames <n>             run n frames
//   quit                   Application.Quit()
// Each command but list runs one frame after it. Paths are object names from a root: Canvas/Login/loginButton.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine
{
    internal sealed class PlayerConsole
    {
        readonly TextWriter output;
        readonly Dictionary<string, Func<string, string, int>> commands;

        internal PlayerConsole(TextWriter output)
        {
            this.output = output;
            commands = new Dictionary<string, Func<string, string, int>>
            {
                ["list"] = List,
                ["click"] = (path, rest) => Click(path),
                ["type"] = Type,
                ["pick"] = Pick,
                ["key"] = Key,
                ["frames"] = (count, rest) => int.TryParse(count, out int n) && n > 0 ? n : Fail("frames needs a number"),
                ["quit"] = (path, rest) => { Application.Quit(); return 1; },
            };
        }

        /// <summary>Runs a command line; returns the number of frames to run after it.</summary>
        internal int Execute(string line)
        {
            string[] words = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return 0;
            if (!commands.TryGetValue(words[0], out var command))
                return Fail("unknown command " + words[0] + "; commands: " + string.Join(", ", commands.Keys));
            try
            {
                return command(words.Length > 1 ? words[1] : string.Empty, words.Length > 2 ? words[2] : string.Empty);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return 1;
            }
        }

        int Fail(string message)
        {
            output.WriteLine(message);
            output.Flush();
            return 0;
        }

        int List(string path, string rest)
        {
            IEnumerable<Transform> tops = path.Length == 0
                ? Player.roots.ToList().Where(r => r.activeSelf).Select(r => r.transform)
                : new[] { Player.Find(path, false)?.transform }.Where(t => t != null);
            foreach (Transform t in tops.SelectMany(t => t.Descendants(false)))
            {
                IEnumerable<string> parts = t.gameObject.components.Skip(1)
                    .Select(c => c.Describe() ?? (c.GetType().Assembly == typeof(Object).Assembly ? null : "[" + c.GetType().Name + "]"))
                    .Where(d => d != null);
                output.WriteLine((Player.PathOf(t) + "  " + string.Join("  ", parts)).TrimEnd());
            }
            output.Flush();
            return 0;
        }

        int Click(string path)
        {
            GameObject go = Player.Find(path, true);
            Selectable widget = go?.GetComponent<Selectable>();
            if (widget == null) return Fail("no button or toggle at " + path);
            if (widget.Blocked() is string reason) return Fail(path + " " + reason);
            widget.Click();
            return 1;
        }

        int Type(string path, string text)
        {
            InputFieldBase field = Player.Find(path, true)?.GetComponent<InputFieldBase>();
            if (field == null) return Fail("no input field at " + path);
            if (field.Blocked() is string reason) return Fail(path + " " + reason);
            field.Type(text);
            return 1;
        }

        int Pick(string path, string entry)
        {
            GameObject dropdown = Player.Find(path, true);
            Button label = dropdown?.GetComponentInChildren<Button>();
            if (label == null) return Fail("no dropdown at " + path);
            if (Click(Player.PathOf(label.transform)) == 0) return 0;
            Transform item = dropdown.transform.Descendants(false).FirstOrDefault(t => t.name == entry && t.GetComponent<Button>() != null);
            return item == null ? Fail("no entry " + entry + " in " + path) : Click(Player.PathOf(item));
        }

        int Key(string name, string rest)
        {
            if (!Enum.TryParse(name, out KeyCode key)) return Fail("unknown key " + name);
            Input.Press(key);
            return 1;
        }
    }
}
