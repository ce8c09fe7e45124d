// The example host: loads Custom Main Menu into the stand-in game as BepInEx does, then reads commands,
// one a line, from standard input: boot, wait SECONDS, call Type.Method [args], press NAME,
// set Section/Key=VALUE, look, quit.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using CustomMainMenu;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

internal static class Program
{
    private static int Main(string[] args)
    {
        // Exactly one argument, the BepInEx folder, is accepted; with any other count the program
        // prints usage and exits with code 2 before it reads any input.
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- <BepInEx folder>");
            return 2;
        }

        // The folder is made absolute once, against the current directory, so every later boot
        // gets the same path.
        string root = Path.GetFullPath(args[0]);
        string line;
        // The loop ends when standard input ends, since ReadLine then gives null. It then falls
        // through to the Quit below, so a script without quit still shuts the game down.
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            // Blank lines and lines starting with # are skipped without being echoed, so a command
            // script can carry its own comments.
            if (line.Length == 0 || line.StartsWith("#"))
            {
                continue;
            }

            Console.WriteLine("> " + line);
            // The line is split at its first space only, so the arguments stay in one piece: "set
            // Startup/SkipIntro=false" gives "set" and "Startup/SkipIntro=false". A line with no
            // space leaves rest empty.
            string[] words = line.Split(' ', 2);
            string rest = words.Length > 1 ? words[1].Trim() : string.Empty;
            try
            {
                switch (words[0])
                {
                    case "boot":
                        GameHost.Boot<CustomMainMenuPlugin>(root);
                        break;
                    case "wait":
                        // The seconds are parsed with the invariant culture, so "0.5" means half a
                        // second on any machine locale.
                        FrameLoop.Run(float.Parse(rest, CultureInfo.InvariantCulture));
                        break;
                    case "call":
                        Call(rest);
                        break;
                    case "press":
                        Press(rest);
                        break;
                    case "set":
                        Set(rest);
                        break;
                    case "look":
                        Look();
                        break;
                    case "quit":
                        GameHost.Quit();
                        // quit returns here and so skips the second Quit after the loop.
                        return 0;
                    default:
                        Console.WriteLine("unknown command: " + words[0]);
                        break;
                }
            }
            catch (Exception ex)
            {
                // A failing command only prints its message, and the next command still runs.
                // Reflection wraps errors thrown by an invoked method in a
                // TargetInvocationException, so the inner exception's message is shown when there
                // is one.
                Console.WriteLine("error: " + (ex.InnerException ?? ex).Message);
            }
        }

        GameHost.Quit();
        return 0;
    }

    /// <summary>Calls a public method on the live object of that type, as the game's own buttons do.</summary>
    private static void Call(string text)
    {
        // "Foo.Bar 3 true" gives words ["Foo.Bar", "3", "true"] and target ["Foo", "Bar"], that
        // is, a two-argument call. Text with no dot makes target[1] throw, and the main loop
        // reports that error.
        string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string[] target = words[0].Split('.');
        // Assembly.GetType needs the full type name, namespace included, and searches only the
        // assembly that holds FejdStartup.
        Type type = typeof(FejdStartup).Assembly.GetType(target[0]) ?? throw new ArgumentException("no game type " + target[0]);
        // Inactive objects count too, and a subclass of the named type matches. With
        // FindObjectsSortMode.None, which of several matches is picked is not specified.
        object live = UnityEngine.Object.FindObjectsByType<Component>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .FirstOrDefault(type.IsInstanceOfType) ?? throw new ArgumentException("no live " + target[0]);
        // The overload is chosen by name and parameter count only. When none fits, First throws,
        // and the main loop reports that error.
        MethodInfo method = type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .First(m => m.Name == target[1] && m.GetParameters().Length == words.Length - 1);
        // Each word is converted to its parameter's type with Convert.ChangeType, so only types
        // that method handles, such as numbers, bools and strings, can be passed.
        object[] values = method.GetParameters()
            .Select((p, i) => Convert.ChangeType(words[i + 1], p.ParameterType, CultureInfo.InvariantCulture))
            .ToArray();
        method.Invoke(live, values);
    }

    private static void Press(string name)
    {
        // Only active buttons are searched, matched on the exact GameObject name. If several
        // active buttons share that name, the first one found is used.
        Button button = UnityEngine.Object.FindObjectsByType<Button>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
            .FirstOrDefault(b => b.name == name) ?? throw new ArgumentException("no active button " + name);
        // This runs the click listeners directly, without going through the button's interactable
        // check.
        button.onClick.Invoke();
    }

    /// <summary>Changes a setting while the game runs, as a settings window would.</summary>
    private static void Set(string text)
    {
        // For "Startup/SkipIntro=false", slash is 7 and eq is 17, so the section is "Startup", the
        // key is the 9 characters from index 8 ("SkipIntro") and the value is "false". A missing
        // '/' or '=' makes Substring throw.
        int slash = text.IndexOf('/');
        int eq = text.IndexOf('=');
        var key = new ConfigDefinition(text.Substring(0, slash).Trim(), text.Substring(slash + 1, eq - slash - 1).Trim());
        // Settings exist only after boot, once the plug-in has its ConfigFile.
        ConfigFile config = GameHost.Plugin?.Config ?? throw new InvalidOperationException("boot first");
        if (!config.TryGetValue(key, out ConfigEntryBase entry))
        {
            throw new ArgumentException("no setting " + key);
        }

        // The text goes through the entry's own parsing and limits, so the line printed next shows
        // the value the entry actually holds. A value that failed to parse, or was clamped or
        // replaced, is visible there.
        entry.SetSerializedValue(text.Substring(eq + 1).Trim());
        Console.WriteLine($"{key.Section}/{key.Key} = {entry.GetSerializedValue()}");
    }

    /// <summary>Prints each active object of the loaded scenes with what it shows or plays, then the fog.</summary>
    private static void Look()
    {
        foreach (Scene scene in SceneManager.GetLoadedScenes())
        {
            Console.WriteLine($"scene {scene.name}");
            foreach (GameObject go in scene.GetRootGameObjects())
            {
                Print(go.transform, 1);
            }
        }

        // FormattableString.Invariant keeps dots as decimal separators whatever the locale, so
        // output can be compared across machines.
        Console.WriteLine(FormattableString.Invariant(
            $"fog {(RenderSettings.fog ? "on" : "off")} density {RenderSettings.fogDensity:0.###} color {RenderSettings.fogColor} ambient {RenderSettings.ambientMode} {RenderSettings.ambientLight}"));
        // The sun may be unset, and then only the fog line is printed.
        if (RenderSettings.sun != null)
        {
            Console.WriteLine(FormattableString.Invariant($"sun {RenderSettings.sun.name} intensity {RenderSettings.sun.intensity:0.###} color {RenderSettings.sun.color}"));
        }
    }

    private static void Print(Transform t, int depth)
    {
        // activeSelf reads only this object's own flag. Returning here also skips the whole
        // subtree, so a child whose own flag is on stays hidden under an inactive parent.
        if (!t.gameObject.activeSelf)
        {
            return;
        }

        // Each level is indented two spaces more. Root objects start at depth 1, two spaces in,
        // under their scene line.
        var line = new StringBuilder(new string(' ', depth * 2)).Append(t.name);
        // Only UI objects carry a RectTransform, so only they get a position and a size.
        if (t is RectTransform rt)
        {
            line.Append(FormattableString.Invariant($" pos={rt.anchoredPosition} size=({rt.rect.width:0.##}, {rt.rect.height:0.##})"));
        }

        // Every component of a listed type adds its own bracket, in component order. An object
        // with both an Image and a Button prints "[image …] [button]".
        foreach (Component c in t.gameObject.GetComponents<Component>())
        {
            switch (c)
            {
                case Image image:
                    // overrideSprite gives the sprite actually drawn: the override when one is
                    // set, else the normal sprite.
                    Sprite s = image.overrideSprite;
                    line.Append(s != null ? $" [image {s.name} {s.rect.width}x{s.rect.height}" : " [image none");
                    line.Append(image.enabled ? "]" : " disabled]");
                    break;
                case TMP_Text label:
                    // Newlines are escaped so each object stays on one output line.
                    line.Append($" [text \"{label.text.Replace("\n", "\\n")}\"]");
                    break;
                case AudioSource audio:
                    // Paused is checked only when the source is not playing.
                    string state = audio.isPlaying ? "playing" : audio.isPaused ? "paused" : "stopped";
                    line.Append(FormattableString.Invariant($" [audio {audio.clip?.name ?? "none"} {state} volume {audio.volume:0.###}{(audio.mute ? " muted" : string.Empty)}]"));
                    break;
                case CanvasGroup group:
                    line.Append(FormattableString.Invariant($" [alpha {group.alpha:0.##}]"));
                    break;
                case Button _:
                    line.Append(" [button]");
                    break;
            }
        }

        Console.WriteLine(line);
        for (int i = 0; i < t.childCount; i++)
        {
            Print(t.GetChild(i), depth + 1);
        }
    }
}
