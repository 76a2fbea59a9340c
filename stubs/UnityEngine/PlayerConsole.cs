// Stand-in for the Unity engine (the host program, which is not rebuilt): the player's console, which
// stands in for screen, mouse and keyboard. One typed command a line, read between frames:
//   list [path]            the active objects (under path) with their widgets' texts and states
//   click <path>           click the button or toggle at path (refused when inactive, not interactable or covered)
//   type <path> <text>     type text into the input field at path (replacing its text) and end the edit;
//                          a number typed at a slider is its new value, as a drag of its handle there sets it
//   pick <path> <entry>    open the dropdown at path by its first button, then click its entry of that name
//   key <keys>             press a key for the next frame, up the frame after (Return, R, Ctrl+Z, Shift+R …)
//   press <button> <x> <y> move the pointer to the screen point and press a mouse button (left, right, middle;
//                          with modifiers held until its release: Shift+left, Ctrl+left, Alt+left)
//   move <x> <y>           move the pointer
//   release <button>       release the mouse button where the pointer is (Ctrl+left: and the modifier)
//   mouse <button> <x> <y> a click at the screen point: press, a frame, release
//   drag <button> <x1> <y1> <x2> <y2> [steps]   press at the first point, move to the second in steps
//                          (5 by default, a frame each), release
//   wheel <notches> [<x> <y>]   turn the mouse wheel (up is positive) for a frame, where the pointer is or at x y
//   frames <n>             run n frames
//   quit                   Application.Quit()
// Each command but list runs one frame after it (the mouse commands one after each step). Paths are object
// names from a root: Canvas/Login/loginButton. Screen points are pixels from the bottom left.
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
                ["click"] = (path, rest) => Click((path + " " + rest).TrimEnd()),
                ["type"] = Type,
                ["pick"] = Pick,
                ["key"] = (keys, rest) => Keys(keys, Input.Tap),
                ["press"] = (button, point) => Press(button, point) ? 1 : 0,
                ["move"] = (x, y) => Point(x + " " + y, out Vector2 p) ? Move(p) : 0,
                ["release"] = (button, rest) => Keys(button, Input.Release),
                ["mouse"] = (button, point) => Press(button, point) ? Step() + Keys(button, Input.Release) : 0,
                ["drag"] = Drag,
                ["wheel"] = Wheel,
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
            GameObject go = Player.Find(path, true);
            if (go?.GetComponent<Slider>() is Slider slider && float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float value))
            {
                if (slider.Blocked() is string blocked) return Fail(path + " " + blocked);
                slider.value = value;
                return 1;
            }
            InputFieldBase field = go?.GetComponent<InputFieldBase>();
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

        /// <summary>Keys like Ctrl+Z or Shift+left: the modifiers and the key or mouse button, each handed to act.</summary>
        int Keys(string keys, Action<KeyCode> act)
        {
            var codes = new List<KeyCode>();
            foreach (string name in keys.Split('+'))
            {
                string code = name == "Shift" ? "LeftShift" : name == "Ctrl" ? "LeftControl" : name == "Alt" ? "LeftAlt"
                    : name == "left" ? "Mouse0" : name == "right" ? "Mouse1" : name == "middle" ? "Mouse2" : name;
                if (!Enum.TryParse(code, out KeyCode key)) return Fail("unknown key " + name);
                codes.Add(key);
            }
            codes.ForEach(act);
            return 1;
        }

        bool Point(string text, out Vector2 point)
        {
            string[] xy = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            point = default;
            if (xy.Length == 2 && float.TryParse(xy[0], out point.x) && float.TryParse(xy[1], out point.y)) return true;
            Fail("a screen point needs x and y");
            return false;
        }

        int Move(Vector2 point)
        {
            Input.mousePosition = point;
            return 1;
        }

        bool Press(string button, string point) => Point(point, out Vector2 p) && Move(p) == 1 && Keys(button, Input.Press) == 1;

        /// <summary>A frame within a command.</summary>
        static int Step()
        {
            Player.Frame();
            return 0;
        }

        int Drag(string button, string rest)
        {
            string[] words = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int steps = 5;
            if (words.Length < 4 || words.Length > 5 || !Point(words[2] + " " + words[3], out Vector2 to) || words.Length == 5 && !int.TryParse(words[4], out steps) || steps < 1)
                return Fail("drag needs a button, two screen points and a number of steps");
            if (!Press(button, words[0] + " " + words[1])) return 0;
            Step();
            Vector2 from = Input.mousePosition;
            for (int i = 1; i <= steps; i++)
            {
                Move(Vector2.Lerp(from, to, (float)i / steps));
                Step();
            }
            return Keys(button, Input.Release);
        }

        int Wheel(string notches, string point)
        {
            if (!float.TryParse(notches, out float n)) return Fail("wheel needs a number of notches");
            if (point.Length > 0)
            {
                if (!Point(point, out Vector2 p)) return 0;
                Move(p);
            }
            Input.Scroll(n);
            return 1;
        }
    }
}
