/*
 * Runs the game as a text-driven host: it fixes number formatting to the invariant culture and
 * reads an optional script path and a "--simulate" flag. Boot runs the game's load-time hooks,
 * builds the scene and advances one frame. Each input line, from the script or from standard
 * input, then goes through Execute, which maps a command word to engine input, a reflected method
 * call or a hierarchy dump and returns the text to print. Commands that change state advance the
 * engine by one step before returning. The loop ends on quit or at the end of input, and quit is
 * still sent in the second case.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host
{
    /// <summary>
    /// The start: builds the scene, runs the frame loop and takes the player's input as command lines.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Both the default for new threads and the current thread are set, so "0.5" parses and
            // prints the same way on any machine locale.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            bool simulate = args.Contains("--simulate");
            // The first argument that is not a flag is the script, so "play.txt --simulate" reads
            // play.txt, and with no such argument commands come from the console.
            var file = args.FirstOrDefault(a => !a.StartsWith("--"));
            Boot(simulate);
            using var input = file != null ? new StreamReader(file) : Console.In;
            string line;
            // QuitRequested is checked before each read, so no line after a quit command is read.
            while (!EngineLoop.QuitRequested && (line = input.ReadLine()) != null)
                Console.Write(Execute(line));
            // A script that ends without "quit" still gets Application.Quit and its final step.
            if (!EngineLoop.QuitRequested) Execute("quit");
            return 0;
        }

        public static Scene Boot(bool simulate = false)
        {
            // Every static method of the game assembly marked with RuntimeInitializeOnLoadMethod
            // is invoked with no arguments, before any scene object exists.
            foreach (var method in typeof(GameManager).Assembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Where(m => m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute))))
                method.Invoke(null, null);
            // Only reports whether a save is present; nothing is loaded here.
            Console.WriteLine(File.Exists(Path.Combine(Application.persistentDataPath, "PlayerData.json"))
                ? $"Save folder {Application.persistentDataPath}: loading PlayerData.json"
                : $"Save folder {Application.persistentDataPath}: no save, a fresh profile is made");
            var scene = new Scene(Scene.FindAssets());
            scene.Build(simulate);
            // One step after Build gives the new scene a first frame before any command runs.
            EngineLoop.Step();
            return scene;
        }

        public static string Execute(string line)
        {
            // Empty entries are dropped, so "run   2" splits into two words, and a line starting
            // with "#" is skipped as a comment.
            var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#")) return "";
            try
            {
                switch (words[0])
                {
                    // "call GameManager.Save 3" becomes Call("GameManager.Save", ["3"]).
                    case "call": return Call(words[1], words.Skip(2).ToArray());
                    case "run": EngineLoop.Run(float.Parse(words[1], CultureInfo.InvariantCulture)); return "";
                    case "mouse":
                        Input.SetMousePosition(new Vector3(float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture), 0f));
                        EngineLoop.Step();
                        return "";
                    case "click":
                        // "click right" presses button 1; "click" alone or with any other word
                        // presses button 0.
                        Input.PressMouseButton(words.Length > 1 && words[1] == "right" ? 1 : 0);
                        EngineLoop.Step();
                        return "";
                    case "wheel":
                        Input.SetScroll(new Vector2(0f, float.Parse(words[1], CultureInfo.InvariantCulture)));
                        EngineLoop.Step();
                        return "";
                    case "key":
                        // The key name is matched case-insensitively, so "key escape" gives
                        // KeyCode.Escape.
                        Input.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), words[1], true));
                        EngineLoop.Step();
                        return "";
                    case "show": return Show(words[1]);
                    case "quit": Application.Quit(); EngineLoop.Step(); return "";
                    default: return $"unknown command: {words[0]}\n";
                }
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                // A missing word (an index past the end) or a parse failure turns into one
                // "error:" line. For a reflected call the inner exception is shown, so the message
                // is the one the game method threw.
                return $"error: {(e is TargetInvocationException { InnerException: { } inner } ? inner : e).Message}\n";
            }
        }

        /// <summary>
        /// Lookup order is the full name in the game assembly, then the short name there, then the
        /// short name in the engine assembly; null when none match.
        /// </summary>
        static Type FindType(string name) =>
            typeof(GameManager).Assembly.GetType(name) ?? typeof(GameManager).Assembly.GetTypes().FirstOrDefault(t => t.Name == name)
            ?? typeof(Object).Assembly.GetTypes().FirstOrDefault(t => t.Name == name);

        /// <summary>
        /// Splits the target at its last dot: "Ui.Menu.Open" gives type "Ui.Menu" and method
        /// "Open". Without a dot, or with a leading dot, no type is looked up and "no type" is
        /// returned.
        /// </summary>
        static string Call(string target, string[] args)
        {
            int dot = target.LastIndexOf('.');
            var type = dot > 0 ? FindType(target[..dot]) : null;
            if (type == null) return $"no type {(dot > 0 ? target[..dot] : target)}\n";
            var name = target[(dot + 1)..];
            // The first method with that name that can take the given count is used: Foo(int a,
            // int b = 2) accepts one or two arguments, and among overloads the order GetMethods
            // returns decides.
            var method = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == name && m.GetParameters().Count(p => !p.IsOptional) <= args.Length && m.GetParameters().Length >= args.Length);
            if (method == null) return $"no method {type.Name}.{name} taking {args.Length} argument(s)\n";
            object instance = null;
            if (!method.IsStatic)
            {
                // Instance methods run on the component Live picks, so the type must be a
                // Component present in the scene.
                instance = Live(type);
                if (instance == null) return $"no live {type.Name}\n";
            }
            var parameters = method.GetParameters();
            // Arguments not given take the parameter's declared default value.
            var values = parameters.Select((p, i) => i < args.Length ? Convert(args[i], p.ParameterType) : p.DefaultValue).ToArray();
            var result = method.Invoke(instance, values);
            EngineLoop.Step();
            // Void methods and null results print nothing; any other result prints as one line of
            // its ToString.
            return result == null || method.ReturnType == typeof(void) ? "" : $"{result}\n";
        }

        /// <summary>
        /// Enum names are matched case-insensitively, strings pass through, and anything else goes
        /// through ChangeType with the invariant culture, so "2.5" becomes a float or double as the
        /// parameter needs.
        /// </summary>
        static object Convert(string value, Type type)
        {
            if (type.IsEnum) return Enum.Parse(type, value, true);
            if (type == typeof(string)) return value;
            return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Inactive objects are included, but an active one is preferred; among equals the order
        /// FindObjectsOfType returns decides. Types that are not Components never match, so the
        /// result is null.
        /// </summary>
        static Object Live(Type type) =>
            Object.FindObjectsOfType(type, true).OfType<Component>().OrderByDescending(c => c.gameObject.activeInHierarchy).FirstOrDefault();

        /// <summary>
        /// Prints the whole hierarchy under the live component's object, starting at depth 0.
        /// </summary>
        static string Show(string typeName)
        {
            var type = FindType(typeName);
            if (type == null) return $"no type {typeName}\n";
            var live = Live(type) as Component;
            if (live == null) return $"no live {typeName}\n";
            var text = new StringBuilder();
            Describe(live.transform, 0, text);
            return text.ToString();
        }

        /// <summary>
        /// Each object gets one line indented two spaces per depth, for example "  PlayButton:
        /// "Play" [off]". Children follow in child order, recursively.
        /// </summary>
        static void Describe(Transform transform, int depth, StringBuilder text)
        {
            var go = transform.gameObject;
            text.Append(' ', depth * 2).Append(go.name);
            if (!go.activeSelf) text.Append(" (hidden)");
            foreach (var label in go.GetComponents<TMPro.TMP_Text>())
                if (!string.IsNullOrEmpty(label.text)) text.Append(": \"").Append(label.text).Append('"');
            foreach (var slider in go.GetComponents<UnityEngine.UI.Slider>()) text.Append(" [slider ").Append(slider.value).Append(']');
            foreach (var toggle in go.GetComponents<UnityEngine.UI.Toggle>()) text.Append(toggle.isOn ? " [on]" : " [off]");
            // Only world sprites outside the UI get a position, and only when a main camera
            // exists. It is the rounded screen point, in the same x y form the mouse command
            // takes.
            if (go.GetComponent<SpriteRenderer>() != null && !(transform is RectTransform) && Camera.main is { } camera)
            {
                var screen = camera.WorldToScreenPoint(transform.position);
                text.Append($" @{Mathf.RoundToInt(screen.x)},{Mathf.RoundToInt(screen.y)}");
            }
            text.Append('\n');
            for (int i = 0; i < transform.childCount; i++)
                Describe(transform.GetChild(i), depth + 1, text);
        }
    }
}
